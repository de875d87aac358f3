// Stand-in for Unity's High Definition Render Pipeline (UnityEngine.Rendering.HighDefinition): HD light and
// camera data, decal projectors, the post-processing volume components and the HDMaterial helpers hold
// the values the code sets. An HD light keeps its Light in step (colour, intensity, range); nothing is lit.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.HighDefinition
{
    public enum HDLightTypeAndShape { Point, BoxSpot, PyramidSpot, ConeSpot, Directional, RectangleArea, TubeArea, DiscArea }

    [RequireComponent(typeof(Light))]
    public class HDAdditionalLightData : MonoBehaviour
    {
        float intensityValue = 600f;

        public bool affectsVolumetric = true;

        Light Light => GetComponent<Light>();

        /// <summary>The light's intensity (lumens for a point light); the Light shows the same value.</summary>
        public float intensity
        {
            get => intensityValue;
            set
            {
                intensityValue = value;
                if (Light != null) Light.intensity = value;
            }
        }

        public float range
        {
            get => Light != null ? Light.range : 0f;
            set { if (Light != null) Light.range = value; }
        }

        public void SetIntensity(float intensity) => this.intensity = intensity;
        public void SetRange(float range) => this.range = range;

        public void SetColor(Color color, float colorTemperature = -1f)
        {
            if (Light != null) Light.color = color;
        }
    }

    [RequireComponent(typeof(Camera))]
    public class HDAdditionalCameraData : MonoBehaviour { }

    public static class GameObjectExtension
    {
        /// <summary>Adds a Light and its HD data with the type and shape given.</summary>
        public static HDAdditionalLightData AddHDLight(this GameObject gameObject, HDLightTypeAndShape lightTypeAndShape)
        {
            var data = gameObject.AddComponent<HDAdditionalLightData>();
            var light = gameObject.GetComponent<Light>();
            switch (lightTypeAndShape)
            {
                case HDLightTypeAndShape.Point: light.type = LightType.Point; break;
                case HDLightTypeAndShape.Directional: light.type = LightType.Directional; break;
                case HDLightTypeAndShape.RectangleArea: light.type = LightType.Rectangle; break;
                case HDLightTypeAndShape.DiscArea: light.type = LightType.Disc; break;
                default: light.type = LightType.Spot; break;
            }
            light.intensity = data.intensity;
            return data;
        }
    }

    /// <summary>Projects a material onto surfaces within its box.</summary>
    public class DecalProjector : MonoBehaviour
    {
        float fade = 1f;

        public Material material;
        public Vector3 size = Vector3.one;
        public Vector3 pivot = new Vector3(0f, 0f, 0.5f);
        public float drawDistance = 1000f;
        public float startAngleFade = 180f, endAngleFade = 180f;

        /// <summary>Kept within [0, 1].</summary>
        public float fadeFactor { get => fade; set => fade = Mathf.Clamp01(value); }
    }

    public static class HDMaterial
    {
        /// <summary>Sets the surface type property (1 transparent, 0 opaque).</summary>
        public static void SetSurfaceType(Material material, bool transparent) =>
            material.SetFloat("_SurfaceType", transparent ? 1f : 0f);

        /// <summary>Sets the keywords that follow from the properties (the transparent surface keyword).</summary>
        public static bool ValidateMaterial(Material material)
        {
            if (material == null) return false;
            if (material.GetFloat("_SurfaceType") >= 1f) material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            else material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            return true;
        }
    }

    public class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white, true, false, true);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black, false, false, true);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public class LensDistortion : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, -1f, 1f);
    }
}
