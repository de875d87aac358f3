/*
 * Handles the aftermath of a blast on indoor enemies. Watch takes the indoor enemies alive at that
 * moment and runs a coroutine on Runner.Instance for up to four seconds, handling each one that
 * dies once the blast could have reached it. Enemies judged to keep a body have their mesh
 * renderers repainted with a procedurally textured material, if the config allows it, and get a
 * CharCooling component that fades the glow and stops the attached smoke and embers. The rest
 * burst into particles and are scaled away by a Shrinker. A static set keeps each enemy from being
 * handled twice until Clear empties it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace JujutsuCompany
{
    // What a blast leaves behind: corpses that keep a body are charred in place,
    // everything else dissolves away.
    public static class Charred
    {
        /// <summary>
        /// Built once by BaseTex and shared by every material Make creates, as is emitTex by
        /// EmitTex.
        /// </summary>
        private static Texture2D baseTex;
        private static Texture2D emitTex;

        public static bool HasBody(EnemyAI e)
        {
            // An enemy keeps a body when it can die, is none of the five excluded types, and has a
            // skinned or plain mesh renderer, inactive children included.
            return e != null && e.enemyType != null && e.enemyType.canDie &&
                   !(e is BlobAI || e is DressGirlAI || e is RedLocustBees || e is DocileLocustBeesAI || e is ButlerBeesEnemyAI) &&
                   (e.GetComponentInChildren<SkinnedMeshRenderer>(true) != null ||
                    e.GetComponentInChildren<MeshRenderer>(true) != null);
        }

        public static void Watch(Vector3 blast)
        {
            // With no runner there is nothing to host the coroutine, so the blast leaves no marks.
            if (Runner.Instance == null) return;
            // The list holds candidates, not the dead: enemies that die later in the four-second
            // window are still picked up.
            List<EnemyAI> indoor = new List<EnemyAI>();
            foreach (EnemyAI e in WorldOps.AliveEnemies())
                if (!e.isOutside) indoor.Add(e);
            if (indoor.Count > 0) Runner.Instance.StartCoroutine(WatchRoutine(blast, indoor));
        }

        // for four seconds, each enemy that has died is charred or dissolved once the blast
        // has had time to reach it
        private static IEnumerator WatchRoutine(Vector3 blast, List<EnemyAI> list)
        {
            float t = 0f;
            while (list.Count > 0 && t < 4f)
            {
                // Walks backwards so RemoveAt does not skip the next element.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    EnemyAI e = list[i];
                    // A destroyed enemy passes Unity's null check and is dropped without any
                    // effect.
                    if (e == null) { list.RemoveAt(i); continue; }
                    // Travel time assumes 65 units per second, capped at one second: an enemy 13
                    // units away is handled from t = 0.2, one 100 units away from t = 1 rather
                    // than 1.54.
                    float reach = Vector3.Distance(blast, e.transform.position) / 65f;
                    if (e.isEnemyDead && t >= Mathf.Min(reach, 1f))
                    {
                        if (HasBody(e))
                        {
                            // With the option off, a corpse with a body is still removed from the
                            // list, so it is neither charred nor dissolved.
                            if (Cfg.PurpleCharredCorpses.Value) Char(e);
                        }
                        else Dissolve(e);
                        list.RemoveAt(i);
                    }
                }
                // Time advances after the checks, so the first pass runs at t = 0 and catches
                // enemies already dead at the blast centre.
                t += Time.deltaTime;
                yield return null;
            }
        }

        public static void Dissolve(EnemyAI e)
        {
            // Dissolve and Char share the done set, so an enemy handled by one is skipped by the
            // other.
            if (e == null || done.Contains(e)) return;
            done.Add(e);
            Vector3 c = WorldOps.EnemyCenter(e);
            GlowFx.Particles(c, new Color(0.55f, 0.15f, 1f), 40, 2.5f, 0.3f, 1.4f, 0f, 0.8f, -0.2f, null, 1f, false, 0f, 0.8f, 0f,
                new Color(0.8f, 0.4f, 1f), 2f);
            GlowFx.Smoke(c, new Color(0.15f, 0.05f, 0.2f), 0.7f, 2f, 14f, 0.7f, null, 1.2f);
            // Life is set before the Shrinker's first Update, so the 1.1 second duration is the
            // one used.
            e.gameObject.AddComponent<Shrinker>().Life = 1.1f;
        }

        public static void Char(EnemyAI e)
        {
            if (e == null || done.Contains(e)) return;
            done.Add(e);
            // Each corpse gets its own material so CharCooling can fade that corpse's emission
            // alone; the textures inside are shared.
            Material mat = Make();
            List<Renderer> skins = new List<Renderer>();
            foreach (Renderer r in e.GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) &&
                    (r is SkinnedMeshRenderer || r is MeshRenderer))
                {
                    // Every material slot gets the charred material, and Max keeps one slot for a
                    // renderer that had none.
                    Material[] m = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
                    for (int i = 0; i < m.Length; i++) m[i] = mat;
                    r.sharedMaterials = m;
                    skins.Add(r);
                }
            // With nothing repainted, no cooling or particles are added, but the enemy stays
            // marked as handled.
            if (skins.Count == 0) return;
            Vector3 c = WorldOps.EnemyCenter(e);

            // smoke drifting off and embers glowing while the body cools down
            CharCooling cool = e.gameObject.AddComponent<CharCooling>();
            cool.Mat = mat;
            // Effects are parented to the enemy so they follow the corpse; their handles go to
            // CharCooling so it can end them.
            ParticleSystem smoke = GlowFx.Smoke(c, new Color(0.08f, 0.07f, 0.08f), 0.6f, 2.6f, 9f, 0.6f, e.transform, 9f);
            ParticleSystem embers = GlowFx.Particles(c, new Color(0.6f, 0.2f, 1f), 30, 1.5f, 0.05f, 1.6f, 10f, 0.6f, -0.15f, e.transform, 7f,
                false, 0f, 0.6f, 0f, null, 3f);
            ParticleSystem fountain = GlowFx.Particles(c, new Color(1f, 0.45f, 0.15f), 0, 1f, 0.04f, 1.2f, 5f, 0.5f, -0.1f, e.transform, 5f,
                false, 0f, 0.5f, 0f, null, 3f);
            cool.Stop = new ParticleSystem[] { smoke, embers, fountain };
        }

        // HDRP Lit with a dark streaky base and a glowing star-like emission map
        private static Material Make()
        {
            Material m = new Material(Shader.Find("HDRP/Lit"));
            m.name = "JJK_Charred";
            m.SetTexture("_BaseColorMap", BaseTex());
            m.SetColor("_BaseColor", Color.white);
            m.SetFloat("_Smoothness", 0.08f);
            m.SetFloat("_Metallic", 0f);
            // A 2 by 2 tiling repeats each 256-pixel texture twice across the mesh UVs.
            m.SetTextureScale("_BaseColorMap", new Vector2(2f, 2f));
            m.SetTexture("_EmissiveColorMap", EmitTex());
            m.SetTextureScale("_EmissiveColorMap", new Vector2(2f, 2f));
            // Starts near CharCooling's first value, purple times 30 times a flicker of 0.85 to 1,
            // so the fade begins without a visible jump.
            m.SetColor("_EmissiveColor", new Color(0.6f, 0.2f, 1f) * 30f);
            // Any exception from validation is swallowed and the material is returned as it is.
            try { UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(m); } catch { }
            return m;
        }

        /// <summary>
        /// Five Perlin octaves, each at half the weight and 2.1 times the frequency of the last,
        /// shifted per octave; the weights sum to 0.96875, so results stay near 0 to 1.
        /// </summary>
        static float Fbm(float x, float y)
        {
            float v = 0, a = 0.5f, f = 1f;
            for (int o = 0; o < 5; o++) { v += a * Mathf.PerlinNoise(x * f + 13.1f * o, y * f + 7.7f * o); a *= 0.5f; f *= 2.1f; }
            return v;
        }

        // streaky plates of dark rind
        private static Texture2D BaseTex()
        {
            if (baseTex != null) return baseTex;
            Texture2D t = new Texture2D(256, 256, TextureFormat.RGBA32, true, false);
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
            Color[] px = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++)
            {
                // Six noise units span the 256 pixels here, against four for the emission map, so
                // the plates are finer than the glow pattern.
                float u = x / 256f * 6f, v = y / 256f * 6f;
                float n = Fbm(u, v);
                // Mathf.SmoothStep interpolates between its first two arguments, so each edge pair
                // goes through InverseLerp first: rind is 0 below n = 0.55 and 1 above 0.75, and
                // the purple tint is full below n = 0.2 and gone above 0.3.
                float rind = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.75f, n));
                // Dark rind blends toward paler grey as rind rises; n = 0.65 gives InverseLerp
                // 0.5, smoothed to 0.5, halfway between.
                Color c = Color.Lerp(new Color(0.03f, 0.025f, 0.03f), new Color(0.22f, 0.2f, 0.21f), rind);
                c = Color.Lerp(c, new Color(0.08f, 0.04f, 0.1f), Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.2f, n)) * 0.6f);
                c.a = 1f; px[y * 256 + x] = c;
            }
            // Apply(true, true) rebuilds mipmaps and frees the CPU copy, leaving the texture
            // unreadable; the cache means it is never written again.
            t.SetPixels(px); t.Apply(true, true);
            return baseTex = t;
        }

        private static Texture2D EmitTex()
        {
            if (emitTex != null) return emitTex;
            Texture2D t = new Texture2D(256, 256, TextureFormat.RGBA32, true, false);
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
            Color[] px = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++)
            {
                float u = x / 256f * 4f, v = y / 256f * 4f;
                float n = Fbm(u, v);
                // The ridge is 1 where n is 0.5 and 0 at n = 0 or 1; n = 0.47 gives 0.94.
                float ridge = 1f - Mathf.Abs(n * 2 - 1);
                // Stars only where the ridge rises above 0.86, full from 0.97.
                float star = Mathf.Pow(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.86f, 0.97f, ridge)), 1.5f) * (0.6f + 0.4f * Mathf.PerlinNoise(u * 3, v * 3));
                // A grey mask only; the purple comes from _EmissiveColor multiplying it.
                px[y * 256 + x] = new Color(star, star, star, 1f);
            }
            t.SetPixels(px); t.Apply(true, true);
            return emitTex = t;
        }

        /// <summary>
        /// Empties the handled set so the same enemies could be charred or dissolved again, and
        /// drops its references to them.
        /// </summary>
        public static void Clear() { done.Clear(); }
        private static readonly HashSet<EnemyAI> done = new HashSet<EnemyAI>();
    }

    // scale down to nothing, then switch the renderers off
    public class Shrinker : MonoBehaviour
    {
        public float Life = 1f;
        private float t; private Vector3 from;
        void Start() { from = transform.localScale; }
        void Update()
        {
            t += Time.deltaTime;
            float f = Mathf.Clamp01(t / Life);
            // Quadratic ease: at half of Life the scale is still 75% of the start, and it
            // collapses fastest at the end.
            transform.localScale = from * (1f - f * f);
            if (f >= 1f)
            {
                // Only renderers on active objects are found here; the object itself stays alive.
                foreach (Renderer r in GetComponentsInChildren<Renderer>()) r.enabled = false;
                enabled = false;
            }
        }
    }

    // cools back down over a few seconds, the emission fading black while the vfx wind down
    public class CharCooling : MonoBehaviour
    {
        public ParticleSystem[] Stop = new ParticleSystem[0];
        public Material Mat;
        public float CoolTime = 14f;
        private float t;
        // The corpse's own material copy goes with it.
        void OnDestroy() { if (Mat != null) Destroy(Mat); }
        void Update()
        {
            t += Time.deltaTime;
            float f = Mathf.Clamp01(t / CoolTime);
            // bright purple heat shifting to orange, then dark
            if (Mat != null)
            {
                // Slow Perlin flicker between 0.85 and 1.
                float flicker = 0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 3f, 0.5f);
                Color a = new Color(0.6f, 0.2f, 1f), b = new Color(1f, 0.35f, 0.1f);
                // The hue is fully orange at two thirds of CoolTime, while the strength falls from
                // 30 along a 0.6 power curve, fastest early: at f = 0.5 it is about 30 × (1 −
                // 0.66) ≈ 10.
                Color e = Color.Lerp(a, b, Mathf.Clamp01(f * 1.5f)) * Mathf.Lerp(30f, 0f, Mathf.Pow(f, 0.6f)) * flicker;
                Mat.SetColor("_EmissiveColor", e);
            }
            if (t >= CoolTime)
            {
                // StopEmitting lets live particles finish, and the true argument stops child
                // systems too.
                foreach (ParticleSystem ps in Stop) if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                if (Mat != null) Mat.SetColor("_EmissiveColor", Color.black);
                // Disabling ends the updates and leaves the material black.
                enabled = false;
            }
        }
    }
}
