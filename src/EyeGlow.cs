using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace JujutsuCompany;

/// <summary>
/// Where the 3D part of an eye goes: a billboarded, centred, raycast-free sphere,
/// so it shrinks to a point at any distance instead of ballooning over the face.
/// </summary>
public static class Eyes
{
    /// <summary>
    /// Default glow colour; the dim level of EyeGlow is 12% of it.
    /// </summary>
    public static readonly Color Green = new Color(0.28235295f, 0.99215686f, 0.20392157f);

    /// Head bone closest to the pilot's camera eye.
    public static Transform HeadBone(PlayerControllerB p)
    {
        // Returns null when there is no model or every bone is null.
        var rend = p.thisPlayerModel;
        if (rend == null) return null;
        // Without a camera, the eye height is taken as 1.6 above the player's feet.
        var eye = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 1.6f;
        Transform best = null;
        float bestD = float.MaxValue;
        foreach (var bone in rend.bones)
        {
            if (bone == null) continue;
            float d = Vector3.Distance(bone.position, eye);
            if (d < bestD) { bestD = d; best = bone; }
        }
        return best;
    }

    /// Returns the parent carrying an EyeGlow.
    public static GameObject Attach(PlayerControllerB p, Transform target, Transform reference, bool bright)
    {
        // Forward is flattened so the eyes stay level when the pilot looks up or down.
        var fwd = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
        var right = Vector3.Cross(Vector3.up, fwd);
        // Where the eyes belong: forward of the pilot's head.
        var anchor = p.playerGlobalHead != null ? p.playerGlobalHead.position
            : p.gameplayCamera != null ? p.gameplayCamera.transform.position
            : p.transform.position + Vector3.up * 1.6f;

        var root = new GameObject(bright ? "JJK_PilotEyes" : "JJK_PuppetEyes");
        root.transform.SetParent(target, false);
        // Dividing by the target's world scale keeps the spheres at 0.05 world units. For example,
        // a lossyScale of 2 gives a local scale of 0.025. Only x is read, so this assumes uniform
        // scale. The floor stops a division by zero.
        float inv = 1f / Mathf.Max(0.0001f, target.lossyScale.x);

        var eg = root.AddComponent<EyeGlow>();
        eg.Mat = FX.GlowInstance(Green, 0.7f, 1f);

        foreach (float side in new[] { -1f, 1f })
        {
            // Each eye sits 0.19 ahead of the head, 0.02 up and 0.07 to each side, so the two are
            // 0.14 apart.
            var world = anchor + fwd * 0.19f + Vector3.up * 0.02f + right * side * 0.07f;
            var go = FX.Sphere(Vector3.zero, 0.05f, eg.Mat, root.transform);
            // The point is taken into reference's space but set under target, so it lands right
            // only when the two share a frame.
            go.transform.localPosition = reference.InverseTransformPoint(world);
            go.transform.localScale = Vector3.one * 0.05f * inv;
        }

        // The light is a child placed just in front of the eyes.
        var glow = new GameObject("Glow");
        glow.transform.SetParent(root.transform, false);
        glow.transform.localPosition = reference.InverseTransformPoint(anchor + fwd * 0.30f + Vector3.up * 0.02f);
        eg.Light = FX.AddLight(glow, Green, 400f, 1.6f);
        // This runs after Mat and Light are assigned, so both start at the initial level.
        eg.SetLevel(bright ? 1f : 0f);
        return root;
    }
}

/// Hides these eyes while their pilot is looking through them; they never cast shadows.
public class OwnEyes : MonoBehaviour
{
    public PlayerControllerB Pilot;

    void LateUpdate()
    {
        // With no pilot set, the eyes are always shown.
        bool visible = Pilot == null || !JJK.SeesThroughOwnEyes(Pilot);
        // Renderers are fetched every frame, including inactive ones, so spheres added later are
        // covered too.
        foreach (var mr in GetComponentsInChildren<MeshRenderer>(true))
        {
            mr.enabled = visible;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }
}

/// Flips the green glow between a dim ember (controlled body at rest) and full
/// brightness (active pilot / fight).
public class EyeGlow : MonoBehaviour
{
    public Material Mat;
    public HDAdditionalLightData Light;
    public float Dim = 1f;

    public void SetLevel(float k)
    {
        k = Mathf.Clamp01(k);
        if (Mat != null)
        {
            var c = Color.Lerp(Eyes.Green * 0.12f, Eyes.Green, k);
            c.a = 1f;
            Mat.SetColor("_UnlitColor", c);
            // The emissive runs from 0.072 to 4.2 times green as k goes from 0 to 1.
            Mat.SetColor("_EmissiveColor", Eyes.Green * Mathf.Lerp(0.012f, 0.7f, k) * 6f);
        }
        if (Light != null)
        {
            // Dim scales only the intensity, not the range.
            Light.SetIntensity(Mathf.Lerp(3f, 160f, k) * Dim);
            Light.SetRange(Mathf.Lerp(0.35f, 1.4f, k));
        }
    }
}
