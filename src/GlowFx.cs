/*
 * Builds glow materials and effects for HDRP from small textures generated in code: the textures
 * are made once and kept in static fields, and the materials are cached by a string key so that
 * effects with the same colour share one material. Additive emissive materials come from Make,
 * while smoke uses an alpha-blended material. The Particles, Smoke, Line, Ring, Trail and Orb
 * builders use these materials, and some of them first build the object through FX and then
 * restyle it. BeamBurst and RingBlast animate the alpha of the materials in their own lists and
 * destroy those materials when they are destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace JujutsuCompany
{
    /// Glowing/additive material + particle builders for the vintage-anime aesthetic:
    /// soft unshadowed additive blobs, read in HDRP through HDRP's own Unlit shader.
    public static class GlowFx
    {
        /// <summary>
        /// Keys are built by SmokeMat, SoftMat and BeamMat from colour channels rounded to two
        /// decimals, so colours that differ by less than that share one entry. An entry whose
        /// material was destroyed tests as null, and the lookups then rebuild it.
        /// </summary>
        static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();
        static Texture2D softTex;   // radial white glow
        static Texture2D beamTex;   // same, stretched for streaks/bolts

        /// <summary>
        /// The shader is looked up again on every access and is not stored.
        /// </summary>
        static Shader Unlit => Shader.Find("HDRP/Unlit");

        /// Smooth radial falloff, bright in the centre fading out at the edges.
        static Texture2D Soft()
        {
            if (softTex != null) return softTex;
            const int S = 64;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // The pixel centre is mapped to the range -1..1, so the centre of the 64-pixel
                    // texture sits at about 0 and the corners lie past radius 1, where the glow is
                    // clamped to zero.
                    float u = ((x + 0.5f) / S) * 2f - 1f, v = ((y + 0.5f) / S) * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float glow = Mathf.Clamp01(1f - r);
                    glow = glow * glow * (3f - 2f * glow);          // smoothstep
                    // For example, at radius 0.5 the base is 0.5, smoothstep leaves it at 0.5, and
                    // the power of 1.6 brings it to about 0.33.
                    glow = Mathf.Pow(glow, 1.6f);                   // soft shoulder, not a hot pinpoint
                    px[y * S + x] = new Color(glow, glow, glow, glow);
                }
            // Apply(true, true) rebuilds the mipmaps and then makes the texture non-readable, so
            // its pixels can't be changed after this call.
            t.SetPixels(px); t.Apply(true, true);
            return softTex = t;
        }

        /// Flat white with a radial alpha falloff (centre → edge) — for smoke, so the material's
        /// colour tints the whole puff evenly instead of showing a white core.
        static Texture2D SoftAlpha()
        {
            if (softAlphaTex != null) return softAlphaTex;
            const int S = 64;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float u = ((x + 0.5f) / S) * 2f - 1f, v = ((y + 0.5f) / S) * 2f - 1f;
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                    // For example, at radius 0.5 the alpha is 0.5; the colour stays white, so only
                    // the material colour tints the puff.
                    float a = r * r * (3f - 2f * r); // smoothstep falloff, centre 1 → edge 0
                    px[y * S + x] = new Color(1f, 1f, 1f, a);
                }
            t.SetPixels(px); t.Apply(true, true);
            return softAlphaTex = t;
        }
        static Texture2D softAlphaTex;

        /// The anime beam-cross look: a hard bright core through a wider softer body,
        /// meant to be stretched along the ray.
        static Texture2D Beam()
        {
            if (beamTex != null) return beamTex;
            // The four columns are identical, so the brightness varies only along the 64-pixel
            // height, which runs across the width of a stretched line.
            const int W = 4, H = 64;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[W * H];
            for (int y = 0; y < H; y++)
            {
                float u = Mathf.Abs(((y + 0.5f) / H) * 2f - 1f); // 0 centre .. 1 ends
                float core = Mathf.Exp(-u * u * 60f);            // hard thin core
                float body = Mathf.Exp(-u * u * 7f);             // soft wide body
                // At the centre, 0.75 + 0.5 gives 1.25, which is clamped to 1. At u = 0.5 the core
                // is almost 0 and the body is about 0.17, which gives about 0.13.
                float g = Mathf.Clamp01(body * 0.75f + core * 0.5f);
                for (int x = 0; x < W; x++) px[y * W + x] = new Color(g, g, g, g);
            }
            t.SetPixels(px); t.Apply(true, true);
            return beamTex = t;
        }

        /// Alpha-blended smoke material on the flat radial alpha texture, cached per colour and alpha.
        public static Material SmokeMat(Color c, float alpha = 0.55f)
        {
            // For example, red at the default alpha gives the key "smoke1.000.000.000.55".
            var key = $"smoke{c.r:F2}{c.g:F2}{c.b:F2}{alpha:F2}";
            if (cache.TryGetValue(key, out var m) && m != null) return m;
            m = new Material(Unlit) { name = "JJK_" + key };
            m.SetTexture("_UnlitColorMap", SoftAlpha());
            m.SetColor("_UnlitColor", new Color(c.r, c.g, c.b, alpha));
            // If the HDRP calls throw, the material is still cached, with only its texture and
            // colour set.
            try
            {
                HDMaterial.SetSurfaceType(m, true);
                m.SetFloat("_BlendMode", 0f); // alpha blend
                HDMaterial.ValidateMaterial(m);
            }
            catch { }
            cache[key] = m;
            return m;
        }

        /// HDRP/Unlit material: transparent, additive and emissive, cached by key.
        static Material Make(string key, Texture2D tex, Color c, float emission)
        {
            // The key already includes the kind of texture, the colour and the emission, so one
            // key always maps to the same texture.
            if (cache.TryGetValue(key, out var m) && m != null) return m;
            m = new Material(Unlit) { name = "JJK_" + key };
            m.SetTexture("_UnlitColorMap", tex);
            m.SetColor("_UnlitColor", new Color(c.r, c.g, c.b, 1f));
            try
            {
                HDMaterial.SetSurfaceType(m, true);
                m.SetFloat("_BlendMode", 1f); // additive
                m.SetTexture("_EmissiveColorMap", tex);
                // For example, with emission 2 the emissive colour is the base colour times 8.
                m.SetColor("_EmissiveColor", c * emission * 4f);
                HDMaterial.ValidateMaterial(m);
            }
            catch { }
            cache[key] = m;
            return m;
        }

        public static Material SoftMat(Color c, float emission = 2f) => Make($"soft{c.r:F2}{c.g:F2}{c.b:F2}{emission:F1}", Soft(), c, emission);

        public static Material BeamMat(Color c, float emission = 2f) => Make($"beam{c.r:F2}{c.g:F2}{c.b:F2}{emission:F1}", Beam(), c, emission);

        /// A private COPY for animation — mutating the copy never fights a cached material others still hold.
        public static Material BeamInstance(Color c, float emission = 2f) => new Material(BeamMat(c, emission));

        /// Drifting smoke plume: puffs that swell, rise and wander as they disperse.
        public static ParticleSystem Smoke(Vector3 pos, Color c, float size, float life, float rate,
            float radius, Transform parent, float duration)
        {
            // FX builds the system with no burst and with emission 0. It is then stopped and
            // cleared so that the next lines can swap its material and modules before any puff is
            // emitted under the old setup.
            var ps = FX.Particles(pos, c, 0, 0.5f, size, life, rate, radius, -0.05f, parent, duration, false, 0f);
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = SmokeMat(c); // cached per colour
            var sol = ps.sizeOverLifetime; sol.enabled = true; // swell as it disperses
            // The multiplier of 1 on an ease curve makes each puff grow from 0.6 to 2.4 times its
            // start size, which is 4 times as large at the end as at birth.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 0.6f, 1, 2.4f));
            var vol = ps.velocityOverLifetime; vol.enabled = true; // drift up
            vol.space = ParticleSystemSimulationSpace.World;
            // Each particle picks an upward speed between 0.4 and 0.9 in world space, so the plume
            // rises even when the parent is rotated.
            vol.y = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
            var noiseModule = ps.noise; noiseModule.enabled = true; noiseModule.strength = 0.4f; noiseModule.frequency = 0.5f; noiseModule.scrollSpeed = 0.3f;
            ps.Play();
            return ps;
        }

        /// Additive, gravity-free, blooming particle burst at a point.
        public static ParticleSystem Particles(Vector3 pos, Color c, int burst, float speed, float size,
            float life, float rate = 0f, float radius = 0.2f, float gravity = 0f, Transform parent = null,
            float duration = 1f, bool inward = false, float orbit = 0f, float noise = 0f, float trail = 0f,
            Color? blendColor = null, float emission = 2.5f)
        {
            var ps = FX.Particles(pos, c, burst, speed, size, life, rate, radius, gravity, parent, duration, inward, emission);
            // This is stopped before restyling for the same reason as in Smoke, and Play at the
            // end restarts it with the final settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var rend = ps.GetComponent<ParticleSystemRenderer>();
            // Example: red with blue blendColor gives (0.65, 0, 0.35).
            if (blendColor.HasValue) c = Color.Lerp(c, blendColor.Value, 0.35f); // shared material — pick a representative tint
            rend.sharedMaterial = SoftMat(c, emission);
            if (orbit != 0f)
            {
                // Orbits use local space, so they turn around the system's own axes. For example,
                // orbit 2 gives orbital speeds of 0.6 on X, 2 on Y and 0.3 on Z.
                var vol = ps.velocityOverLifetime; vol.enabled = true; vol.space = ParticleSystemSimulationSpace.Local;
                vol.orbitalX = new ParticleSystem.MinMaxCurve(orbit * 0.3f);
                vol.orbitalY = new ParticleSystem.MinMaxCurve(orbit);
                vol.orbitalZ = new ParticleSystem.MinMaxCurve(orbit * 0.15f);
                // The inward pull is set only here, so an inward burst with an orbit of zero gets
                // no radial velocity from this method.
                vol.radial = new ParticleSystem.MinMaxCurve(inward ? -speed * 0.3f : 0f);
            }
            if (noise > 0f)
            {
                var noiseModule = ps.noise; noiseModule.enabled = true; noiseModule.strength = noise; noiseModule.frequency = 0.6f; noiseModule.scrollSpeed = 0.8f;
                noiseModule.quality = ParticleSystemNoiseQuality.Medium;
            }
            if (trail > 0f)
            {
                var tr = ps.trails; tr.enabled = true; tr.lifetime = new ParticleSystem.MinMaxCurve(trail);
                tr.widthOverTrail = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1, 1, 0));
                tr.inheritParticleColor = true; tr.dieWithParticles = true;
                // The trail material is built from the same tint as the particles, so it may
                // already be blended.
                rend.trailMaterial = BeamMat(c, emission);
            }
            ps.Play();
            return ps;
        }

        /// Line renderer with anime defaults: world-space, additive, crisp caps.
        public static LineRenderer Line(Vector3[] pts, float width, Material mat, Transform parent = null, bool loop = false)
        {
            var go = new GameObject("JJK_GlowLine");
            // Passing false keeps the child's local transform at zero, so it sits at the parent's
            // origin.
            if (parent != null) go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            // Without a parent the points are world coordinates. With a parent they are local to
            // it, so the line moves with the parent.
            lr.useWorldSpace = parent == null;
            lr.positionCount = pts.Length;
            lr.SetPositions(pts);
            lr.loop = loop;
            lr.alignment = LineAlignment.View;
            lr.textureMode = LineTextureMode.Stretch;
            lr.startWidth = lr.endWidth = width;
            lr.numCapVertices = 4;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.sharedMaterial = mat;
            return lr;
        }

        /// Flat ring on the local XY plane.
        public static LineRenderer Ring(Transform parent, float radius, float width, Material mat, int seg = 64)
        {
            var pts = new Vector3[seg];
            for (int i = 0; i < seg; i++)
            {
                // The segments are evenly spaced, so with 64 segments each one is 5.625 degrees.
                // The last point is left out because loop closes the shape back to the first
                // point.
                float a = i / (float)seg * Mathf.PI * 2f;
                pts[i] = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * radius;
            }
            return Line(pts, width, mat, parent, loop: true);
        }

        /// Thin trailing streak.
        public static TrailRenderer Trail(GameObject go, Color c, float time, float width)
        {
            var tr = go.AddComponent<TrailRenderer>();
            tr.time = time;
            tr.minVertexDistance = 0.05f;
            // The width tapers from full at the head to zero at the tail, and the white gradient
            // fades the alpha in the same direction while leaving the material's tint unchanged.
            tr.widthCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);
            tr.widthMultiplier = width;
            tr.alignment = LineAlignment.View;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.sharedMaterial = BeamMat(c, 3f);
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                      new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) });
            tr.colorGradient = g;
            return tr;
        }

        /// Anime energy orb — hot bright core + tinted halo + soft particles + local light.
        public static GameObject Orb(Vector3 pos, Color c, float size, float lumens, float range)
        {
            var root = new GameObject("JJK_Orb"); root.transform.position = pos;
            // The core is 0.55 of the size and its colour is moved 35 percent toward white, so it
            // reads hotter than the full-size halo around it.
            FX.Sphere(pos, size * 0.55f, FX.Glow(Color.Lerp(c, Color.white, 0.35f), 4f, 1f), root.transform); // hot core
            FX.Sphere(pos, size, FX.Glow(c, 2f, 0.45f), root.transform);                                       // tinted halo
            // The particles are 3.2 times the orb size and each lives 0.35 s. They are emitted at
            // 26 per second for 30 seconds, parented to the root so they move with it.
            Particles(pos, c, 0, 0.05f, size * 3.2f, 0.35f, rate: 26f, radius: 0.01f, parent: root.transform, duration: 30f, emission: 1.6f);
            FX.AddLight(root, c, lumens, range);
            return root;
        }
    }

    /// A handful of anime beams fanning outward from a point.
    public class BeamBurst : MonoBehaviour
    {
        public float Life = 0.6f, Length = 40f;
        /// <summary>
        /// Each beam keeps its own direction and full length. Update writes its first two positions
        /// in world coordinates, measured from this object's position.
        /// </summary>
        public readonly List<(LineRenderer lr, Vector3 dir, float len)> Beams = new List<(LineRenderer, Vector3, float)>();
        public readonly List<Material> Mats = new List<Material>();
        /// <summary>
        /// This is the time elapsed since the first Update and is never reset, so each burst plays
        /// only once.
        /// </summary>
        float t;
        void Update()
        {
            t += Time.deltaTime;
            float f = Mathf.Clamp01(t / Life);
            // With Life 0.6 the beams reach full length at 0.21 s. The start point trails at 5
            // percent of the current length, so the beams begin just off centre.
            float grow = Mathf.Clamp01(f / 0.35f); // snap out fast, then hold + fade
            foreach (var b in Beams)
            {
                if (b.lr == null) continue;
                b.lr.SetPosition(0, transform.position + b.dir * b.len * grow * 0.05f);
                b.lr.SetPosition(1, transform.position + b.dir * b.len * grow);
            }
            foreach (var m in Mats)
                if (m != null) m.SetColor("_UnlitColor", new Color(1f, 1f, 1f, 1f - f * f));
            if (t >= Life) Destroy(gameObject);
        }
        /// <summary>
        /// Every material in Mats is destroyed here, so the list should hold only materials this
        /// burst owns.
        /// </summary>
        void OnDestroy() { foreach (var m in Mats) if (m != null) Destroy(m); }
    }
}
