// Stand-in for Unity's rendering module (UnityEngine.CoreModule rendering types): renderers, materials,
// shaders, textures, sprites, meshes, lights, cameras and gradients hold the values the code sets; nothing
// is drawn. A material keeps its colours, floats, textures and keywords by name; a texture keeps its size
// and pixels (image files are not decoded); a line keeps its positions and width curve.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

        /// <summary>The shader of that name; every name is taken to be a shader the game has loaded.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!loaded.TryGetValue(name, out var s) || s == null) loaded[name] = s = new Shader { name = name };
            return s;
        }

        // Properties the game's shaders declare, with their defaults: HasProperty and the getters answer
        // them before the code sets a value.
        internal static readonly Dictionary<string, Dictionary<string, object>> Declared = new Dictionary<string, Dictionary<string, object>>
        {
            ["HDRP/Unlit"] = new Dictionary<string, object>
            {
                ["_UnlitColor"] = Color.white, ["_UnlitColorMap"] = null, ["_EmissiveColor"] = Color.black,
                ["_EmissiveColorMap"] = null, ["_EmissiveExposureWeight"] = 1f, ["_SurfaceType"] = 0f, ["_BlendMode"] = 0f,
                ["_EnableFogOnTransparent"] = 1f, ["_TransparentSortPriority"] = 0f, ["_TransparentZWrite"] = 0f,
            },
            ["HDRP/Lit"] = new Dictionary<string, object>
            {
                ["_BaseColor"] = Color.white, ["_BaseColorMap"] = null, ["_NormalMap"] = null, ["_NormalScale"] = 1f,
                ["_Smoothness"] = 0.5f, ["_Metallic"] = 0f, ["_EmissiveColor"] = Color.black, ["_EmissiveColorMap"] = null,
                ["_EmissiveExposureWeight"] = 1f, ["_SurfaceType"] = 0f, ["_BlendMode"] = 0f,
            },
            ["HDRP/Decal"] = new Dictionary<string, object>
            {
                ["_BaseColor"] = Color.white, ["_BaseColorMap"] = null, ["_NormalMap"] = null, ["_NormalBlendSrc"] = 0f,
            },
        };
    }

    /// <summary>A shader with the colours, floats, textures and keywords set on it by name.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader;

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader), "Creating a material with a null shader");
            this.shader = shader;
        }

        /// <summary>A copy with the source's shader, name and every property.</summary>
        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value;
            foreach (var kv in source.scales) scales[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }

        internal override Object CopyAsset() => new Material(this);

        Dictionary<string, object> ShaderDefaults =>
            shader != null && Shader.Declared.TryGetValue(shader.name, out var d) ? d : null;

        public bool HasProperty(string name) =>
            colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name) || scales.ContainsKey(name)
            || (ShaderDefaults?.ContainsKey(name) ?? false);

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) =>
            colors.TryGetValue(name, out var c) ? c : ShaderDefaults != null && ShaderDefaults.TryGetValue(name, out var d) && d is Color dc ? dc : default;

        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) =>
            floats.TryGetValue(name, out var f) ? f : ShaderDefaults != null && ShaderDefaults.TryGetValue(name, out var d) && d is float df ? df : 0f;

        public void SetTexture(string name, Texture value) => textures[name] = value;

        public void SetTextureScale(string name, Vector2 value) => scales[name] = value;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }

    /// <summary>A size and a pixel array, rows from the bottom up as the engine stores them.</summary>
    public class Texture2D : Texture
    {
        Color[] pixels;
        int w, h;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            format = textureFormat;
            this.linear = linear;
            Resize(width, height);
        }

        public TextureFormat format { get; }
        internal readonly bool linear;
        /// <summary>False after Apply(_, true); the stand-in keeps the pixels anyway.</summary>
        public bool isReadable { get; private set; } = true;

        public override int width { get => w; set => throw new NotSupportedException("Texture2D width is read-only"); }
        public override int height { get => h; set => throw new NotSupportedException("Texture2D height is read-only"); }

        internal override Object CopyAsset()
        {
            var t = (Texture2D)MemberwiseCloneObject();
            t.pixels = (Color[])pixels.Clone();
            return t;
        }

        internal void Resize(int width, int height)
        {
            w = width;
            h = height;
            pixels = new Color[w * h];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < pixels.Length)
                throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < pixels.Length)
                throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }




        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Only the readable flag changes here: nothing is uploaded, no mipmaps are built, and
        /// SetPixels still works afterwards, whereas Unity throws on SetPixels for a texture made
        /// no longer readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    /// <summary>Image files are not decoded here (nothing is drawn): loading reports failure, as for a
    /// file the engine cannot read.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => false;
    }

    public enum SpriteMeshType { FullRect, Tight }

    /// <summary>A region of a texture.</summary>
    public class Sprite : Object
    {
        Vector2 normalizedPivot;
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        /// <summary>Pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot => new Vector2(rect.width * normalizedPivot.x, rect.height * normalizedPivot.y);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0u, SpriteMeshType.Tight);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, normalizedPivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture.name };
        }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Vector4[] tans = new Vector4[0];
        int[] tris = new int[0];

        public IndexFormat indexFormat = IndexFormat.UInt16;
        public Bounds bounds;

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Vector4[] tangents { get => (Vector4[])tans.Clone(); set => tans = (Vector4[])(value ?? new Vector4[0]).Clone(); }

        /// <summary>Triangle indices; each must name a vertex, or the mesh rejects them as the engine does.</summary>
        public int[] triangles
        {
            get => (int[])tris.Clone();
            set
            {
                value = value ?? new int[0];
                if (value.Length % 3 != 0 || value.Any(i => i < 0 || i >= verts.Length))
                    throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                // The bounds are left as they were; Unity recalculates them when triangles are
                // assigned, so here RecalculateBounds must be called for them to follow the
                // vertices.
                tris = (int[])value.Clone();
            }
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Per-vertex tangents from the triangles' UV directions, orthogonalised to the normals.</summary>
        public void RecalculateTangents()
        {
            int n = verts.Length;
            var t1 = new Vector3[n];
            var t2 = new Vector3[n];
            if (uvs.Length == n)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                    Vector2 d1 = uvs[b] - uvs[a], d2 = uvs[c] - uvs[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    var sdir = (e1 * d2.y - e2 * d1.y) * r;
                    var tdir = (e2 * d1.x - e1 * d2.x) * r;
                    t1[a] += sdir; t1[b] += sdir; t1[c] += sdir;
                    t2[a] += tdir; t2[b] += tdir; t2[c] += tdir;
                }
            tans = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                var nm = i < norms.Length ? norms[i] : Vector3.up;
                var t = (t1[i] - nm * Vector3.Dot(nm, t1[i])).normalized;
                if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(nm, Math.Abs(nm.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                float wsign = Vector3.Dot(Vector3.Cross(nm, t1[i]), t2[i]) < 0f ? -1f : 1f;
                tans[i] = new Vector4(t.x, t.y, t.z, wsign);
            }
        }

        internal Mesh CopyMesh() => new Mesh
        {
            name = name, verts = verts, norms = norms, uvs = uvs, tans = tans, tris = tris, indexFormat = indexFormat, bounds = bounds,
        };
    }

    public class MeshFilter : Component
    {
        Mesh shared;
        bool instanced;

        public Mesh sharedMesh { get => shared; set { shared = value; instanced = false; } }

        /// <summary>This filter's own mesh: the first read copies the shared mesh, as the engine does.</summary>
        public Mesh mesh
        {
            get
            {
                if (shared != null && !instanced)
                {
                    shared = shared.CopyMesh();
                    shared.name += " Instance";
                    instanced = true;
                }
                return shared;
            }
            set { shared = value; instanced = true; }
        }
    }

    /// <summary>Holds its materials and switches; its bounds come from its mesh or, without one, a box
    /// of the transform's scale around its position.</summary>
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        Material ownInstance;

        public bool enabled = true;
        public bool forceRenderingOff;
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        internal override void ResetForCopy() { base.ResetForCopy(); mats = (Material[])mats.Clone(); }

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set
            {
                if (mats.Length == 0) mats = new Material[1];
                mats[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set => mats = (Material[])(value ?? new Material[0]).Clone();
        }

        /// <summary>This renderer's own material: the first read copies the shared one, as the engine does.</summary>
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (m == null || ReferenceEquals(m, ownInstance)) return m;
                ownInstance = new Material(m) { name = m.name + " (Instance)" };
                sharedMaterial = ownInstance;
                return ownInstance;
            }
            set { sharedMaterial = value; ownInstance = value; }
        }


        public Bounds bounds
        {
            get
            {
                var mesh = LocalMesh;
                if (mesh != null && mesh.bounds.size.sqrMagnitude > 0f)
                {
                    var c = mesh.bounds.center;
                    var e = mesh.bounds.extents;
                    var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                    for (int i = 0; i < 8; i++)
                        b.Encapsulate(transform.TransformPoint(c + new Vector3(
                            (i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                    return b;
                }
                var s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        internal virtual Mesh LocalMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneArray = new Transform[0];

        public Mesh sharedMesh;
        public Transform rootBone;
        public bool updateWhenOffscreen;

        internal override Mesh LocalMesh => sharedMesh;

        public Transform[] bones
        {
            get => (Transform[])boneArray.Clone();
            set => boneArray = (Transform[])(value ?? new Transform[0]).Clone();
        }

        /// <summary>Copies the shared mesh into mesh. Nothing is skinned here, so the copy is the mesh in
        /// its bind pose.</summary>
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            var src = sharedMesh;
            mesh.vertices = src != null ? src.vertices : new Vector3[0];
            mesh.normals = src != null ? src.normals : new Vector3[0];
            mesh.uv = src != null ? src.uv : new Vector2[0];
            mesh.triangles = src != null ? src.triangles : new int[0];
            if (useScale)
            {
                var s = transform.lossyScale;
                mesh.vertices = mesh.vertices.Select(v => Vector3.Scale(v, s)).ToArray();
            }
        }
    }

    public enum LineAlignment { View, TransformZ }

    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    /// <summary>Width along a line or trail: a curve over 0..1 scaled by the multiplier. The start and
    /// end widths read and write the curve's first and last keys.</summary>
    sealed class WidthCurve
    {
        AnimationCurve curve = new AnimationCurve(new Keyframe(0f, 1f));
        internal float multiplier = 1f;

        internal WidthCurve Copy() => new WidthCurve { curve = curve.Copy(), multiplier = multiplier };

        internal AnimationCurve Curve
        {
            get => curve.Copy();
            set => curve = value != null ? value.Copy() : new AnimationCurve(new Keyframe(0f, 1f));
        }

        internal float Get(float t) => curve.Evaluate(t) * multiplier;

        /// <summary>Sets the first (end 0) or last (end 1) key so the width there is the given one.</summary>
        internal void SetEnd(int end, float width)
        {
            float v = multiplier != 0f ? width / multiplier : width;
            if (curve.keys.Length == 0) curve.keys = new[] { new Keyframe(0f, v) };
            if (curve.keys.Length == 1)
            {
                var k = curve.keys[0];
                curve.keys = new[] { new Keyframe(0f, k.value), new Keyframe(1f, k.value) };
            }
            curve.keys[end == 0 ? 0 : curve.keys.Length - 1].value = v;
        }
    }

    /// <summary>A line through the positions it is given.</summary>
    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        WidthCurve width = new WidthCurve();

        public bool useWorldSpace = true;
        public bool loop;
        public int numCapVertices, numCornerVertices;
        public LineAlignment alignment = LineAlignment.View;
        public LineTextureMode textureMode = LineTextureMode.Stretch;

        internal override void ResetForCopy() { base.ResetForCopy(); points = (Vector3[])points.Clone(); width = width.Copy(); }

        public AnimationCurve widthCurve { get => width.Curve; set => width.Curve = value; }
        public float widthMultiplier { get => width.multiplier; set => width.multiplier = value; }
        public float startWidth { get => width.Get(0f); set => width.SetEnd(0, value); }
        public float endWidth { get => width.Get(1f); set => width.SetEnd(1, value); }

        /// <summary>Growing keeps the existing positions and adds zeros; shrinking drops the last ones.</summary>
        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            points[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= points.Length) { Debug.LogError("LineRenderer.GetPosition index out of bounds!"); return Vector3.zero; }
            return points[index];
        }

        /// <summary>Sets the first positions from the array, at most positionCount of them.</summary>
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) throw new ArgumentNullException(nameof(positions));
            Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        }
    }

    /// <summary>A trail's settings; nothing is recorded as the object moves.</summary>
    public class TrailRenderer : Renderer
    {
        WidthCurve width = new WidthCurve();

        public float time = 5f;
        public float minVertexDistance = 0.1f;
        public LineAlignment alignment = LineAlignment.View;
        public Gradient colorGradient = new Gradient();

        internal override void ResetForCopy() { base.ResetForCopy(); width = width.Copy(); }

        public AnimationCurve widthCurve { get => width.Curve; set => width.Curve = value; }
        public float widthMultiplier { get => width.multiplier; set => width.multiplier = value; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Colour and alpha keys, blended linearly between keys.</summary>
    public class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = value.OrderBy(k => k.time).ToArray(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float t)
        {
            var c = Blend(colors, t, k => k.time, k => k.color, (a, b, u) => Color.Lerp(a, b, u), Color.white);
            c.a = Blend(alphas, t, k => k.time, k => k.alpha, Mathf.Lerp, 1f);
            return c;
        }

        static V Blend<K, V>(K[] keys, float t, Func<K, float> time, Func<K, V> val, Func<V, V, float, V> lerp, V none)
        {
            if (keys.Length == 0) return none;
            if (t <= time(keys[0])) return val(keys[0]);
            for (int i = 1; i < keys.Length; i++)
                if (t <= time(keys[i]))
                    return lerp(val(keys[i - 1]), val(keys[i]), Mathf.InverseLerp(time(keys[i - 1]), time(keys[i]), t));
            return val(keys[keys.Length - 1]);
        }
    }

    public enum LightType { Spot, Directional, Point, Rectangle, Disc }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged "MainCamera" on an active object.</summary>
        public static Camera main =>
            FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum IndexFormat { UInt16, UInt32 }

    /// <summary>Post-processing settings the volume applies with its weight; they are only held here.</summary>
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        internal override Object CopyAsset()
        {
            var p = (VolumeProfile)MemberwiseCloneObject();
            p.components = new List<VolumeComponent>(components);
            return p;
        }

        /// <summary>Adds a component of the type, with every parameter overridden when asked; one per type.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.Any(c => c is T)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (T)Activator.CreateInstance(typeof(T));
            c.name = typeof(T).Name;
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        /// <summary>The component's parameters, in declaration order.</summary>
        public IReadOnlyList<VolumeParameter> parameters =>
            GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType))
                .Select(f => (VolumeParameter)f.GetValue(this)).Where(p => p != null).ToList();

        public void SetAllOverridesTo(bool state)
        {
            foreach (var p in parameters) p.overrideState = state;
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState;
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;
        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
        public virtual T value { get => m_Value; set => m_Value = value; }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    /// <summary>A float kept within [min, max].</summary>
    public class ClampedFloatParameter : VolumeParameter<float>
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public bool hdr, showAlpha = true;
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState)
        {
            this.hdr = hdr;
            this.showAlpha = showAlpha;
        }
    }
}
