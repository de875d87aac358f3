/*
 * Builds the visual effects used by the mod's abilities: cached glow and solid HDRP materials,
 * collider-less primitives, point lights, line flashes and lightning, particle bursts, camera
 * shake, camera-facing slash bands and scar decals on surfaces. FX is stateless apart from lazily
 * built shaders, textures, a lens curve, a decal template and a material cache keyed by formatted
 * colour values. Short-lived effects are created here and handed to a MonoBehaviour (Fader,
 * DecalFader, or CutFx for slashes) that animates them each frame and destroys the GameObject at
 * the end of its life. Materials from Glow and Solid are shared through the cache, while faded
 * objects receive their own copies, which their fader destroys along with them.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using HDM = UnityEngine.Rendering.HighDefinition.HDMaterial;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Vector3 = UnityEngine.Vector3;

namespace JujutsuCompany
{
    /// Utility creation of HDRP primitives, materials, lights—particle effects, shake.
    public static class FX
    {
        /// <summary>
        /// Shared by Glow and Solid; the "g" and "s" key prefixes keep the two kinds apart, and an
        /// entry whose Material has been destroyed compares equal to null and is rebuilt.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Material> cache = new();
        static Shader unlit, lit;
        static Texture2D texBlack, texWhite, texScar;
        static AnimationCurve lensCurve;
        /// <summary>
        /// Falls back through simpler shaders when HDRP ones are missing; if every lookup returns
        /// null the field stays null and the search runs again on the next access.
        /// </summary>
        public static Shader Unlit => unlit ??= Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
        static Shader Lit => lit ??= Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");

        public static readonly Color Blue   = new(0.25f, 0.55f, 1f);
        public static readonly Color Red    = new(1f, 0.12f, 0.10f);
        public static readonly Color Purple = new(0.62f, 0.18f, 1f);
        public static readonly Color Black  = new(0.02f, 0.01f, 0.02f);
        public static readonly Color BloodRed = new(0.55f, 0.02f, 0.03f);
        public static readonly Color White  = new(1f, 0.97f, 0.94f);
        public static readonly Color CurseViolet = new(0.35f, 0.05f, 0.45f);
        public static readonly Color Wood   = new(0.55f, 0.36f, 0.20f);
        public static readonly Color Gold   = new(1f, 0.8f, 0.3f);

        public static Material Glow(Color c, float emission = 1f, float alpha = 1f)
        {
            // Channels are rounded to two decimals (emission to one), so colours that differ by
            // less than about 0.005 share one material; for example Blue at emission 1, alpha 1
            // gives "g0.250.551.001.01.00".
            string key = $"g{c.r:F2}{c.g:F2}{c.b:F2}{emission:F1}{alpha:F2}";
            if (cache.TryGetValue(key, out var m) && m != null) return m;
            m = new Material(Unlit) { name = "JJK_" + key };
            Color col = new Color(c.r, c.g, c.b, alpha);
            m.SetColor("_UnlitColor", col);
            m.SetColor("_BaseColor", col);
            m.SetColor("_Color", col);
            try
            {
                // Below an alpha of 0.999 the material is switched to a transparent surface;
                // otherwise it stays opaque.
                if (alpha < 0.999f) HDM.SetSurfaceType(m, true);
                // Emission is the colour scaled by emission times 6, so Blue at emission 1.5 emits
                // roughly (2.25, 4.95, 9).
                m.SetColor("_EmissiveColor", c * emission * 6f);
                m.SetFloat("_EmissiveExposureWeight", 0.6f);
                HDM.ValidateMaterial(m);
            }
            catch { }
            cache[key] = m;
            return m;
        }

        /// <summary>
        /// Returns a private copy of the cached material, so callers (and Fader, which edits and
        /// then destroys it) never touch the shared one.
        /// </summary>
        public static Material GlowInstance(Color c, float emission = 1f, float alpha = 1f) => new(Glow(c, emission, alpha));

        public static Material Solid(Color c, float smoothness = 0.2f)
        {
            string key = $"s{c.r:F2}{c.g:F2}{c.b:F2}{smoothness:F2}";
            if (cache.TryGetValue(key, out var m) && m != null) return m;
            m = new Material(Lit) { name = "JJK_" + key };
            m.SetColor("_BaseColor", c);
            m.SetColor("_Color", c);
            m.SetFloat("_Smoothness", smoothness);
            try { HDM.ValidateMaterial(m); } catch { }
            cache[key] = m;
            return m;
        }

        /// Creates visual primitive without collider.
        public static GameObject Prim(PrimitiveType type, Vector3 pos, Vector3 scale, Material mat, Transform parent = null, Quaternion? rot = null)
        {
            // The collider is removed right away so the shape is purely visual; Unity performs the
            // Destroy at the end of the frame.
            var go = GameObject.CreatePrimitive(type);
            var col = go.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            go.name = "JJK_" + type;
            // Parenting happens before the world position is set, so pos is always a world
            // position while scale remains local to the parent.
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.position = pos;
            go.transform.rotation = rot ?? Quaternion.identity;
            go.transform.localScale = scale;
            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            return go;
        }

        public static GameObject Sphere(Vector3 pos, float size, Material mat, Transform parent = null)
            => Prim(PrimitiveType.Sphere, pos, Vector3.one * size, mat, parent);

        public static HDAdditionalLightData AddLight(GameObject go, Color c, float lumens, float range)
        {
            try
            {
                // AddHDLight is the HDRP extension that adds a Light and its HD data; any
                // exception yields null, with a warning only when debug logging is enabled.
                var light = go.AddHDLight(HDLightTypeAndShape.Point);
                light.SetColor(c);
                light.SetIntensity(lumens);
                light.SetRange(range);
                light.affectsVolumetric = false;
                return light;
            }
            catch (System.Exception e)
            {
                if (Cfg.DebugLogging.Value) Plugin.Log.LogWarning("light: " + e.Message);
                return null;
            }
        }

        /// Temporary point light that fades out.
        public static GameObject FlashLight(Vector3 pos, Color c, float lumens, float range, float duration)
        {
            var go = new GameObject("JJK_Flash") { transform = { position = pos } };
            // AddLight may return null, in which case Fader simply skips the light and still
            // destroys the object after duration.
            var light = AddLight(go, c, lumens, range);
            var fader = go.AddComponent<Fader>();
            fader.Life = duration;
            fader.LightData = light;
            fader.LightStart = lumens;
            return go;
        }

        public static LineRenderer Line(Vector3[] pts, float width, Material mat, Transform parent = null)
        {
            var go = new GameObject("JJK_Line");
            if (parent != null) go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            // Points stay in world space, so a parent only affects the hierarchy and never the
            // drawn position.
            lr.useWorldSpace = true;
            lr.positionCount = pts.Length;
            lr.SetPositions(pts);
            lr.startWidth = width;
            // The line narrows to 40% of its width at the end; Fader keeps the same ratio while it
            // shrinks it.
            lr.endWidth = width * 0.4f;
            lr.sharedMaterial = mat;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.numCapVertices = 2;
            return lr;
        }

        /// A temporary glow line that fades out.
        public static void FlashLine(Vector3[] pts, float width, Color c, float life, float emission = 2f)
        {
            // GlowInstance gives each flash its own material, which Fader picks up as the line's
            // renderer material and destroys together with it.
            var lr = Line(pts, width, GlowInstance(c, emission), null);
            var fader = lr.gameObject.AddComponent<Fader>();
            fader.Life = life;
            fader.LineWidth = width;
            fader.Line = lr;
        }

        /// Jagged line between two points; jitter amplitude in Unity units.
        public static Vector3[] Jagged(Vector3 a, Vector3 b, int segments, float jitter)
        {
            // Yields segments + 1 points; the first and last sit exactly on a and b, and only the
            // interior points are displaced.
            var pts = new Vector3[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                float t = i / (float)segments;
                Vector3 p = Vector3.Lerp(a, b, t);
                if (i != 0 && i != segments) p += Random.insideUnitSphere * jitter;
                pts[i] = p;
            }
            return pts;
        }

        public static void Lightning(Vector3 a, Vector3 b, Color c, float width, float life, int bolts = 1)
        {
            // Longer bolts get more segments and wider jitter: a 5-unit bolt uses 15 segments with
            // jitter 0.6, while a 1-unit bolt is clamped to 4 segments with jitter 0.12.
            float dist = Vector3.Distance(a, b);
            for (int i = 0; i < bolts; i++)
                FlashLine(Jagged(a, b, Mathf.Clamp((int)(dist * 3f), 4, 24), Mathf.Clamp(dist * 0.12f, 0.08f, 0.8f)),
                    width, c, life * Random.Range(0.7f, 1.2f), 3f);
        }

        public static ParticleSystem Particles(Vector3 pos, Color c, int burst, float speed, float size, float life,
            float rate = 0f, float radius = 0.2f, float gravity = 0f, Transform parent = null, float duration = 1f,
            bool inward = false, float emission = 2f)
        {
            var go = new GameObject("JJK_Particles");
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.position = pos;
            var ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared first because Unity rejects a change to
            // main.duration while a system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = duration;
            // A positive rate makes the system loop, and looping systems are not auto-destroyed at
            // the end, so the caller has to remove them.
            main.loop = rate > 0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            // With inward set, speeds fall between -speed and -speed/2, which sends particles from
            // the sphere shell toward the centre.
            main.startSpeed = new ParticleSystem.MinMaxCurve(inward ? -speed : speed * 0.4f, inward ? -speed * 0.5f : speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            main.gravityModifier = gravity;
            // Capacity covers twice the burst plus two lifetimes of continuous emission, with at
            // least 64; for example burst 30, rate 20 and life 1 give max(64, 60 + 40) = 100.
            main.maxParticles = Mathf.Max(64, burst * 2 + (int)(rate * life * 2f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            var em = ps.emission;
            em.rateOverTime = rate;
            if (burst > 0) em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)burst) });
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = radius;
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Particles shrink linearly from full size to zero over their lifetime.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            var pr = go.GetComponent<ParticleSystemRenderer>();
            // Dark colours cannot glow; they use the smoke material instead.
            bool dark = c.r + c.g + c.b < 0.25f;
            pr.sharedMaterial = emission > 0.05f && !dark ? GlowFx.SoftMat(c, emission) : GlowFx.SmokeMat(c, 0.9f);
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            ps.Play();
            // One-shot systems are destroyed after duration + life + 0.5 seconds, giving the last
            // particles time to die.
            if (rate <= 0f) Object.Destroy(go, duration + life + 0.5f);
            return ps;
        }

        public static void Shake(ScreenShakeType t)
        {
            // Respects the ScreenShake setting and does nothing before the HUD exists; exceptions
            // from the game's shake call are swallowed.
            if (!Cfg.ScreenShake.Value || HUDManager.Instance == null) return;
            try { HUDManager.Instance.ShakeCamera(t); } catch { }
        }

        /// Shakes screen if the local player is near the world position.
        public static void ShakeAt(Vector3 pos, float strongRange, float weakRange, bool veryStrong = false)
        {
            var local = JJK.Local;
            if (local == null) return;
            // Distance is measured from the player's body, whereas DistToLocal measures from the
            // camera; with strongRange 5 and weakRange 15, a distance of 8 produces a small shake.
            float d = Vector3.Distance(local.transform.position, pos);
            if (d < strongRange) Shake(veryStrong ? ScreenShakeType.VeryStrong : ScreenShakeType.Big);
            else if (d < weakRange) Shake(ScreenShakeType.Small);
        }

        public static float DistToLocal(Vector3 pos)
        {
            var local = JJK.Local;
            // Returns 9999 when there is no local player, which makes any range check against it
            // fail.
            return local == null ? 9999f : Vector3.Distance(local.gameplayCamera.transform.position, pos);
        }

        /// An expanding and fading shockwave sphere.
        public static void Shockwave(Vector3 pos, Color c, float maxSize, float life, float alpha = 0.6f)
        {
            // Starts at size 0.1; Fader grows it to maxSize along an ease-out curve and fades its
            // alpha, editing its own material instance.
            var go = Sphere(pos, 0.1f, GlowInstance(c, 1.5f, alpha));
            var f = go.AddComponent<Fader>();
            f.Life = life;
            f.ScaleFrom = 0.1f;
            f.ScaleTo = maxSize;
            f.FadeAlpha = true;
        }

        public static void Destroy(GameObject go) { if (go != null) Object.Destroy(go); }

        // ----------------------------------------------------------------
        // Slashes: cuts leave lines in the air and scars on surfaces.
        // ----------------------------------------------------------------

        public enum CutStyle { Black, White, Scar }

        // Texture: alpha = body shape, RGB = edge gap and inner line colour.
        static float Smooth(float e0, float e1, float x)
        {
            // Standard smoothstep: 0 below e0, 1 above e1, and a cubic ease in between; e0 and e1
            // must differ.
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        static Texture2D MakeCutTexture(CutStyle style)
        {
            // Four pixels wide and 256 tall: each row is one position across the band, and the
            // columns repeat the same value.
            var tex = new Texture2D(4, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            var px = new Color[1024];
            Color edge = style == CutStyle.White ? Color.white : style == CutStyle.Scar ? new Color(0.06f, 0f, 0f) : Color.black;
            Color inner = style == CutStyle.White ? Color.black : style == CutStyle.Scar ? new Color(0.22f, 0.05f, 0.05f) : Color.white;
            for (int row = 0; row < 256; row++)
            {
                // Row 128 gives d of about 0.004 (centre), and row 0 gives about 0.996 (edge).
                float d = Mathf.Abs((row + 0.5f) / 256f * 2f - 1f);      // 0 center .. 1 edge
                // d below 0.40 takes the inner colour, d above 0.50 takes the edge colour, and
                // values between are blended.
                float en = Smooth(0.40f, 0.5f, d);                      // 0 inner .. 1 outer
                // Fully opaque out to d = 0.66, then tapers to 0 at the outer edge; scar textures
                // are capped at 85% opacity.
                float a = 1f - Smooth(0.66f, 1f, d);                    // taper
                if (style == CutStyle.Scar) a *= 0.85f;
                Color c = Color.Lerp(edge, inner, en);
                c.a = a;
                for (int col = 0; col < 4; col++) px[row * 4 + col] = c;
            }
            tex.SetPixels(px);
            // Rebuilds the mipmaps and releases the CPU copy, which makes the texture non-readable
            // afterwards.
            tex.Apply(true, true);
            return tex;
        }

        static Material CutMaterial(CutStyle style)
        {
            // Textures are built once per style, but every call makes a new material, which Cut
            // hands to CutFx as Mat.
            var tex = style == CutStyle.Scar ? (texScar ??= MakeCutTexture(CutStyle.Scar))
                : style == CutStyle.White ? (texWhite ??= MakeCutTexture(CutStyle.White))
                : (texBlack ??= MakeCutTexture(CutStyle.Black));
            var m = new Material(Unlit) { name = "JJK_Cut" };
            m.SetTexture("_UnlitColorMap", tex);
            m.SetColor("_UnlitColor", Color.white);
            try { HDM.SetSurfaceType(m, true); HDM.ValidateMaterial(m); } catch { }
            return m;
        }

        static AnimationCurve LensCurve()
        {
            if (lensCurve != null) return lensCurve;
            // 17 samples of sin(pi x)^0.85, zero at both ends and 1 at the middle; for x = 0.25
            // the value is about 0.745.
            var keys = new Keyframe[17];
            for (int i = 0; i <= 16; i++)
            {
                float x = i / 16f;
                // Sine lens shape, slightly sharpened by the power
                keys[i] = new Keyframe(x, Mathf.Pow(Mathf.Sin(x * Mathf.PI), 0.85f));
            }
            lensCurve = new AnimationCurve(keys);
            // Tangents are smoothed after construction so the width changes without kinks between
            // the samples.
            for (int i = 0; i < keys.Length; i++) lensCurve.SmoothTangents(i, 0f);
            return lensCurve;
        }

        /// One slash as a LineRenderer band whose width follows a smooth lens shape;
        /// its motion and fading are driven by CutFx.
        public static void Cut(Vector3 center, Vector3 dir, float length, float life,
            float widthScale = 1f, bool scar = false, bool white = false, float sweep = -1f)
        {
            // A near-zero direction falls back to world right so the normalisation never divides
            // by zero.
            dir = dir.sqrMagnitude < 1e-4f ? Vector3.right : dir.normalized;
            var style = scar ? CutStyle.Scar : white ? CutStyle.White : CutStyle.Black;
            var go = new GameObject(scar ? "JJK_CutScar" : "JJK_Cut");
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.alignment = LineAlignment.View;     // band faces the camera
            lr.textureMode = LineTextureMode.Stretch;
            lr.numCapVertices = 0;
            lr.numCornerVertices = 2;              // rounded joint where the curve bends
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.widthCurve = LensCurve();
            // Width is 7.5% of the length, clamped to 0.07–0.50, then scaled: length 4 gives 0.3,
            // 0.5 is raised to 0.07, and 10 is capped at 0.5.
            float w = Mathf.Clamp(length * 0.075f, 0.07f, 0.50f) * widthScale;
            lr.widthMultiplier = w;
            var mat = CutMaterial(style);
            lr.sharedMaterial = mat;
            // Without a local player, the view point is assumed to be one unit behind the centre
            // along -Z.
            var cam = JJK.Local != null ? JJK.Local.gameplayCamera.transform.position : center - Vector3.forward;
            // The normal is perpendicular to both the cut and the line of sight, and it is the
            // direction in which the band bows; it falls back to up when the two are parallel.
            var normal = Vector3.Cross(dir, (cam - center).normalized);
            if (normal.sqrMagnitude < 1e-4f) normal = Vector3.up;
            normal.Normalize();
            // Bow offset is a random ±7% of the length, so a 4-unit cut bends by up to 0.28 units.
            float bow = Random.Range(-0.07f, 0.07f) * length;
            var c = go.AddComponent<CutFx>();
            c.Line = lr;
            c.Mat = mat;
            c.Life = life;
            c.Width = w;
            // From is one end of the cut and From + Dir is the other, since Dir carries the full
            // length.
            c.From = center - dir * length * 0.5f;
            c.Dir = dir * length;
            c.Normal = normal * bow;
            // Scars get no sweep; otherwise an explicit sweep is used, or a quarter of the life
            // capped at 0.07 (life 0.2 gives 0.05, life 1 gives 0.07).
            c.Sweep = scar ? 0f : (sweep >= 0f ? sweep : Mathf.Min(0.07f, life * 0.25f));
            c.Scar = scar;
            // Init is called last, after every field has been assigned.
            c.Init();
        }

        // ----------------------------------------------------------------
        // Scars on surfaces: decal projected along the impact normal, fading out over its life.
        // ----------------------------------------------------------------

        static Material decalTemplate;
        /// <summary>
        /// Set while a search is running or after it succeeds; reset whenever nothing was found, so
        /// a later call searches again.
        /// </summary>
        static bool decalSearched;
        static Texture2D scarDecalTex;

        static Material DecalTemplate()
        {
            // Returns the cached template once found, so the search runs again only after a
            // failure.
            if (decalTemplate != null || decalSearched) return decalTemplate;
            decalSearched = true;
            try
            {
                // 1) The game's own blood decal material on the local player (character prefab pool)
                var local = JJK.Local;
                if (local != null && local.playerBloodPooledObjects != null)
                    foreach (var go in local.playerBloodPooledObjects)
                    {
                        var dp = go != null ? go.GetComponentInChildren<DecalProjector>(true) : null;
                        if (dp != null && dp.material != null) { decalTemplate = dp.material; break; }
                    }
                // 2) Any decal material already loaded
                if (decalTemplate == null)
                    foreach (var dp in Resources.FindObjectsOfTypeAll<DecalProjector>())
                        if (dp != null && dp.material != null) { decalTemplate = dp.material; break; }
                // 3) HDRP decal shader
                if (decalTemplate == null)
                {
                    var sh = Shader.Find("HDRP/Decal");
                    if (sh != null) decalTemplate = new Material(sh);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("No decal material: " + e.Message); }
            // Do not cache failures forever (asset might be loaded a bit later)
            if (decalTemplate == null) decalSearched = false;
            // May return null, in which case Scar creates nothing.
            return decalTemplate;
        }

        // Gash texture: U runs along the cut with a lens-shaped width, V runs across it;
        // darkest along the centre line, transparent outside the gash.
        static Texture2D ScarDecalTexture()
        {
            if (scarDecalTex != null) return scarDecalTex;
            // 256 columns run along the cut and 64 rows run across it; pixels are stored row by
            // row (index v * w + u).
            int w = 256, h = 64;   // u length, v across
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            var px = new Color[w * h];
            for (int u = 0; u < w; u++)
            {
                // Half-width peaks at 0.9 in the middle column and drops to about 0.012 at the
                // ends, which keeps it above the 0.001 cutoff.
                float width = Mathf.Pow(Mathf.Sin((u + 0.5f) / w * Mathf.PI), 0.85f) * 0.9f;   // half-width of the gash at this u
                for (int v = 0; v < h; v++)
                {
                    float d = Mathf.Abs((v + 0.5f) / h * 2f - 1f);      // 0 center .. 1 outer
                    // Where the half-width is 0.9, pixels are opaque for d < 0.495 and transparent
                    // beyond d = 0.9.
                    float cut = width <= 0.001f ? 0f : 1f - Smooth(width * 0.55f, width, d);   // shape mask
                    // Fully dark at the centre line, fading to the lip colour at 60% of the
                    // half-width.
                    float dark = width <= 0.001f ? 0f : 1f - Smooth(0f, width * 0.6f, d);      // 0 cut lips .. 1 deep
                    var c = Color.Lerp(new Color(0.20f, 0.03f, 0.03f), new Color(0.04f, 0f, 0f), dark);
                    // Alpha never exceeds 0.95, so the surface always shows through slightly.
                    c.a = cut * 0.95f;
                    px[v * w + u] = c;
                }
            }
            tex.SetPixels(px);
            tex.Apply(true, true);
            return scarDecalTex = tex;
        }

        /// Scar decal at an impact point, laid along the cut direction.
        public static void Scar(Vector3 point, Vector3 normal, Vector3 dir, float length, float life)
        {
            var template = DecalTemplate();
            if (template == null) return;
            // The cut direction is flattened onto the surface; if it is parallel to the normal,
            // world right and then world forward are tried instead.
            normal = normal.normalized;
            var along = Vector3.ProjectOnPlane(dir, normal);
            if (along.sqrMagnitude < 1e-4f) along = Vector3.ProjectOnPlane(Vector3.right, normal);
            if (along.sqrMagnitude < 1e-4f) along = Vector3.ProjectOnPlane(Vector3.forward, normal);
            along.Normalize();
            var go = new GameObject("JJK_Scar");
            // Projector looks into the surface
            var v = -normal;
            go.transform.position = point;
            // With forward = -normal and up = normal-space cross of v and along, the projector's
            // local x axis works out to along, so size.x spans the cut.
            go.transform.rotation = Quaternion.LookRotation(v, Vector3.Cross(v, along));
            var proj = go.AddComponent<DecalProjector>();
            // Each scar gets its own material copy of the template, which DecalFader destroys with
            // it.
            var mat = new Material(template) { name = "JJK_ScarDecal" };
            var tex = ScarDecalTexture();
            // Properties are checked first because the template may come from any decal shader.
            if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", tex);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
            if (mat.HasProperty("_NormalMap")) mat.SetTexture("_NormalMap", null);
            proj.material = mat;
            // x: length along the cut; y: width of the gash; z: projection depth
            float gashWidth = Mathf.Clamp(length * 0.12f, 0.12f, 0.45f);
            proj.size = new Vector3(length, gashWidth, 0.9f);
            // A zero pivot centres the projection box on the impact point, so the 0.9 depth
            // reaches 0.45 in front of the surface and 0.45 behind it.
            proj.pivot = Vector3.zero;
            proj.drawDistance = 120f;
            // Fade only on surfaces at steep angles to the projector.
            try { proj.startAngleFade = 160f; proj.endAngleFade = 180f; } catch { }
            proj.fadeFactor = 1f;
            var fader = go.AddComponent<DecalFader>();
            fader.Life = life;
            fader.Mat = mat;
            fader.Projector = proj;
        }

        /// Near-horizontal random cut direction perpendicular to player's view direction.
        public static Vector3 CutDirection(Vector3 viewForward, float maxTilt)
        {
            // side is horizontal and perpendicular to the view; when looking almost straight up or
            // down its length falls below 0.1, so world right is used.
            var side = Vector3.Cross(Vector3.up, viewForward);
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            side.Normalize();
            // Tilts the horizontal cut about the view axis by a random angle in degrees within
            // ±maxTilt.
            return Quaternion.AngleAxis(Random.Range(-maxTilt, maxTilt), viewForward.normalized) * side;
        }
    }

    /// Moves, grows, and fades visual effects, then destroys them.
    public class Fader : MonoBehaviour
    {
        /// <summary>
        /// Seconds until the GameObject is destroyed; every effect is driven by the progress p = t
        /// / Life, with Life floored at 0.01.
        /// </summary>
        public float Life = 1f;
        public bool FadeAlpha;
        /// <summary>
        /// Scaling runs only when ScaleTo is zero or more; the default of -1 disables it.
        /// </summary>
        public float ScaleFrom = -1f, ScaleTo = -1f;
        public HDAdditionalLightData LightData;
        public float LightStart;
        public LineRenderer Line;
        public float LineWidth;
        /// <summary>
        /// Switches the line and alpha curves to the opening behaviour; nothing in FX sets it.
        /// </summary>
        public bool LineOpen;
        float t;
        Renderer rend;
        Material copy;
        Color baseCol;

        void Start()
        {
            rend = GetComponent<Renderer>();
            // The renderer's material is recorded so OnDestroy can destroy it; FadeAlpha edits
            // this same material, which is why it must not be a cached shared one.
            copy = rend != null ? rend.sharedMaterial : null;
            if (rend != null && rend.sharedMaterial != null && rend.sharedMaterial.HasProperty("_UnlitColor"))
                baseCol = rend.sharedMaterial.GetColor("_UnlitColor");
        }

        void Update()
        {
            t += Time.deltaTime;
            float p = Mathf.Clamp01(t / Mathf.Max(0.01f, Life));
            // The ease-out curve 1 - (1 - p)^2 covers 75% of the growth by p = 0.5.
            if (ScaleTo >= 0f) transform.localScale = Vector3.one * Mathf.Lerp(ScaleFrom, ScaleTo, 1f - (1f - p) * (1f - p));
            if (FadeAlpha && rend != null && rend.sharedMaterial != null)
            {
                var c = baseCol;
                // With LineOpen, alpha stays full for the first 40% before fading
                c.a = baseCol.a * (LineOpen ? Mathf.Clamp01((1f - p) / 0.6f) : (1f - p));
                rend.sharedMaterial.SetColor("_UnlitColor", c);
            }
            // Intensity falls quadratically, so only 25% remains at half life.
            if (LightData != null) LightData.SetIntensity(LightStart * (1f - p)*(1f - p));
            if (Line != null)
            {
                if (LineOpen)
                {
                    // Width grows quickly from a quarter to full, then stays
                    float w = LineWidth * Mathf.Min(1f, 0.25f + p / 0.12f);
                    Line.startWidth = Line.endWidth = w;
                }
                else
                {
                    // Both ends shrink linearly to zero, and the end keeps the 40% ratio used by
                    // FX.Line.
                    Line.startWidth = LineWidth * (1f - p);
                    Line.endWidth = LineWidth * 0.4f * (1f - p);
                }
            }
            // Destruction triggers OnDestroy, which also releases the material copy.
            if (t >= Life) Destroy(gameObject);
        }

        // Every faded renderer carries its own material copy (GlowInstance), which goes with it.
        void OnDestroy() { if (copy != null) Destroy(copy); }
    }

    /// Scar on a surface: the decal fades out near the end of its life, then is destroyed.
    public class DecalFader : MonoBehaviour
    {
        public float Life = 8f;
        public Material Mat;
        public UnityEngine.Rendering.HighDefinition.DecalProjector Projector;
        float t;

        void Update()
        {
            t += Time.deltaTime;
            const float maxFadeOut = 6f;   // longest fade-out span
            // The fade covers the last 30% of the life, capped at 6 seconds: Life 8 starts fading
            // at 5.6 s, and Life 30 fades over the final 6 s.
            var a = Mathf.Min(maxFadeOut, Life * 0.3f);
            // fadeFactor stays at 1 until the fade window starts and then falls linearly to 0 at
            // Life.
            if (Projector != null) Projector.fadeFactor = Mathf.Clamp01((Life - t) / Mathf.Max(0.01f, a));
            if (t >= Life) Destroy(gameObject);
        }

        void OnDestroy()
        {
            // Destroys the per-scar material copy made in FX.Scar; the shared template is not
            // touched.
            if (Mat != null) Destroy(Mat);
        }
    }
}
