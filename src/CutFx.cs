/*
 * Small self-contained visual helpers for the mod: a curved slash line that reveals, fades and
 * destroys itself; a spinning and bobbing transform; a global post-processing volume; a persistent
 * coroutine host; and a brief full-screen noise overlay. PostFx and CoroutineHost create their own
 * scene-surviving GameObjects on first use and keep them in a static field. PostFx.Flash and
 * Sustain only record parameters, and PostFx.LateUpdate merges all of them into volume overrides
 * once per frame. CutFx needs its public fields set and then Init called, because Init sets the
 * point count and is the only place a non-swept blade's points are written.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JujutsuCompany
{
    /// <summary>A bright tapered bezier slash blade (self-destructs after Life). Optionally reveals
    /// along Sweep seconds (Domain Cutscene). Scar=true → holds full opacity longer and keeps its width.</summary>
    public class CutFx : MonoBehaviour
    {
        public LineRenderer Line;
        public Material Mat;
        /// <summary>
        /// Total lifetime in seconds; Update divides by at least 0.01 so a zero Life cannot divide
        /// by zero.
        /// </summary>
        public float Life;
        public float Width;
        /// <summary>
        /// Reveal duration in seconds; zero or less draws the whole curve from the start.
        /// </summary>
        public float Sweep;
        public bool Scar;
        /// <summary>
        /// The curve runs from From to From + Dir and bulges by the full Normal at its midpoint.
        /// </summary>
        public Vector3 From;
        public Vector3 Dir;
        public Vector3 Normal;

        private const int N = 24;
        /// <summary>
        /// Reused buffer of N points, rewritten in place by Apply.
        /// </summary>
        private readonly Vector3[] pts = new Vector3[N];
        private float t;

        /// <summary>
        /// Quadratic arc: the Normal factor is 0 at u=0 and u=1 and 1 at u=0.5. At u=0.25, (2u-1)
        /// is -0.5, so the bulge is 0.75 of Normal.
        /// </summary>
        private Vector3 At(float u)
        {
            return From + Dir * u + Normal * (1f - (2f * u - 1f) * (2f * u - 1f));
        }

        public void Init()
        {
            Line.positionCount = N;
            // A swept blade starts as a 5% stub so the first frame doesn't draw all points stacked
            // on From.
            Apply(Sweep > 0f ? 0.05f : 1f);
        }

        /// <summary>
        /// All N points are spread over the revealed fraction rather than dropped. With reveal 0.5,
        /// the last point sits at u=0.5, the apex.
        /// </summary>
        private void Apply(float reveal)
        {
            for (int i = 0; i < N; i++)
                pts[i] = At(reveal * i / (N - 1));
            Line.SetPositions(pts);
        }

        private void Update()
        {
            t += Time.deltaTime;
            // The extra deltaTime lets one more frame run after t passes Sweep, so the final Apply
            // clamps to a full reveal even on a long frame.
            if (Sweep > 0f && t <= Sweep + Time.deltaTime)
                Apply(Mathf.Clamp01(t / Sweep));
            // k is life progress. Alpha stays 1 until the hold fraction, then falls linearly. For
            // example, a non-scar blade at k=0.725 gets 1-(0.275/0.55)=0.5, written as 0.25 after
            // squaring.
            float k = Mathf.Clamp01(t / Mathf.Max(0.01f, Life));
            float hold = Scar ? 0.6f : 0.45f;
            float a = k < hold ? 1f
                : (1f - (k - hold) / (1f - hold));
            if (Mat != null)
                Mat.SetColor("_UnlitColor", new Color(1f, 1f, 1f, a * a));
            // Non-scar blades taper to 55% of Width by the end of life.
            Line.widthMultiplier = Width * (Scar ? 1f : Mathf.Lerp(1f, 0.55f, k));
            if (t >= Life) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The blade treats Mat as its own, so a material shared with longer-lived renderers
            // would be destroyed with it.
            if (Mat != null) Destroy(Mat);
        }
    }

    /// <summary>Rotating/bobbing pickup.</summary>
    public class Spinner : MonoBehaviour
    {
        public Vector3 Axis = Vector3.up;
        public float Speed = 90f;
        public float Bob = 0f;
        public float BobSpeed = 2f;
        private Vector3 basePos;
        private bool init;

        private void Update()
        {
            // Speed is in degrees per second around the local Axis.
            transform.Rotate(Axis, Speed * Time.deltaTime, Space.Self);
            if (Bob > 0f)
            {
                // The rest position is captured the first frame Bob is positive. After that, any
                // other change to localPosition is overwritten every frame.
                if (!init) { basePos = transform.localPosition; init = true; }
                transform.localPosition = basePos + Vector3.up * Mathf.Sin(Time.time * BobSpeed) * Bob;
            }
        }
    }

    /// <summary>Optional subtle post effects: additive "pulses" (for the gameplay cues) layered
    /// over a sustained state map (for domain vignette / form colour / toggles).</summary>
    public class PostFx : MonoBehaviour
    {
        public static PostFx Instance;
        /// <summary>
        /// Pulse is used both for timed pulses and for sustained entries. Sustained entries ignore
        /// the timing fields and leave Exposure and Contrast at 0.
        /// </summary>
        private class Pulse
        {
            public float Start, Attack, Hold, Release, TintAmt, Chroma, Vignette, Distort, Exposure, Desat, Contrast;
            public Color Tint, VigColor;
        }
        private readonly List<Pulse> pulses = new List<Pulse>();
        private readonly Dictionary<string, Pulse> sustained = new Dictionary<string, Pulse>();
        private UnityEngine.Rendering.Volume vol;
        private UnityEngine.Rendering.HighDefinition.ColorAdjustments color;
        private UnityEngine.Rendering.HighDefinition.ChromaticAberration chroma;
        private UnityEngine.Rendering.HighDefinition.Vignette vig;
        private UnityEngine.Rendering.HighDefinition.LensDistortion lens;

        /// <summary>
        /// Lazily creates the single host object, which survives scene loads.
        /// </summary>
        public static void Ensure()
        {
            if (Instance != null) return;
            var go = new GameObject("JJK_PostFx");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<PostFx>();
        }

        private void Awake()
        {
            vol = gameObject.AddComponent<UnityEngine.Rendering.Volume>();
            vol.isGlobal = true;
            // Winning priority so a global Volume on the player's own camera layer still applies.
            vol.priority = 150f;
            // Weight stays 0 until LateUpdate finds an active effect.
            vol.weight = 0f;
            var profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
            // Each override is added in its own try, so a failure leaves only that field null, and
            // LateUpdate skips null overrides.
            try { color = profile.Add<UnityEngine.Rendering.HighDefinition.ColorAdjustments>(true); } catch { }
            try { chroma = profile.Add<UnityEngine.Rendering.HighDefinition.ChromaticAberration>(true); } catch { }
            try { vig = profile.Add<UnityEngine.Rendering.HighDefinition.Vignette>(true); } catch { }
            try { lens = profile.Add<UnityEngine.Rendering.HighDefinition.LensDistortion>(true); } catch { }
            vol.sharedProfile = profile;
        }

        /// <summary>One additive pulse: tint/chroma/vignette/distortion/exposure/desat/contrast
        /// over an Attack→Hold→Release envelope. All values may be 0.</summary>
        public static void Flash(Color tint, float tintAmt, float attack, float hold, float release,
            float chroma = 0f, float vignette = 0f, float distort = 0f, float exposure = 0f,
            float desat = 0f, float contrast = 0f, Color? vigColor = null)
        {
            // While screen effects are off, a Flash request is dropped entirely rather than
            // queued.
            if (!Cfg.ScreenEffects.Value) return;
            Ensure();
            Instance.pulses.Add(new Pulse
            {
                Start = Time.time, Attack = attack, Hold = hold, Release = release,
                Tint = tint, TintAmt = tintAmt, Chroma = chroma, Vignette = vignette, Distort = distort,
                Exposure = exposure, Desat = desat, Contrast = contrast, VigColor = vigColor ?? Color.black
            });
        }

        /// <summary>A persistent (until Release) effect under a key — domain / form / toggles.</summary>
        public static void Sustain(string key, Color tint, float tintAmt, float chroma = 0f,
            float vignette = 0f, float distort = 0f, float desat = 0f, Color? vigColor = null)
        {
            Ensure();
            // Assigning by key replaces any earlier effect with the same key.
            Instance.sustained[key] = new Pulse
            {
                Tint = tint, TintAmt = tintAmt, Chroma = chroma, Vignette = vignette, Distort = distort,
                Desat = desat, VigColor = vigColor ?? Color.black
            };
        }

        public static void Release(string key)
        {
            // This does nothing if the host was never created or the key is absent.
            if (Instance != null) Instance.sustained.Remove(key);
        }

        // The global volume must live on the SAME layer group the local player's camera renders
        // (their HDAdditionalCameraData.volumeLayerMask), otherwise it affects nothing.
        // Retries every 3 s until another global volume's layer has been adopted.
        private float nextLayerCheck;
        private bool layerMatched;

        private void MatchLayer()
        {
            if (layerMatched || Time.time < nextLayerCheck) return;
            nextLayerCheck = Time.time + 3f;
            // The layer of the first other global Volume found is adopted, and no further checks
            // run after that.
            foreach (var other in FindObjectsOfType<UnityEngine.Rendering.Volume>())
            {
                if (other == vol) continue;
                if (!other.isGlobal) continue;
                gameObject.layer = other.gameObject.layer;
                layerMatched = true;
                return;
            }
        }

        private void LateUpdate()
        {
            MatchLayer();
            // While disabled, timed pulses are discarded but sustained entries are kept, so they
            // reappear when effects are re-enabled.
            if (!Cfg.ScreenEffects.Value)
            {
                vol.weight = 0f;
                pulses.Clear();
                return;
            }
            float tintAmt = 0f, chr = 0f, vg = 0f, dist = 0f, exp = 0f, desat = 0f, contrast = 0f;
            Color tint = Color.white, vcol = Color.black;
            float tintW = 0f;
            // Acc merges one effect at strength k. Tint is a weighted average. Chroma,
            // desaturation, contrast and tint amount take the maximum. Vignette colour comes from
            // the strongest vignette. Distortion keeps the largest magnitude with its sign.
            // Exposure is summed.
            void Acc(Pulse p, float k)
            {
                if (k <= 0f) return;
                if (p.TintAmt > 0f)
                {
                    // weighted tint blend so overlapping pulses don't just "max" one colour
                    tint = Color.Lerp(tint, p.Tint, (p.TintAmt * k) / Mathf.Max(0.0001f, tintW + p.TintAmt * k));
                    tintW += p.TintAmt * k;
                }
                tintAmt = Mathf.Max(tintAmt, p.TintAmt * k);
                chr = Mathf.Max(chr, p.Chroma * k);
                if (p.Vignette * k > vg) { vg = p.Vignette * k; vcol = p.VigColor; }
                if (Mathf.Abs(p.Distort * k) > Mathf.Abs(dist)) dist = p.Distort * k;
                exp += p.Exposure * k;
                desat = Mathf.Max(desat, p.Desat * k);
                contrast = Mathf.Max(contrast, p.Contrast * k);
            }
            // Iterating backwards lets RemoveAt drop expired pulses without skipping the next one.
            for (int i = pulses.Count - 1; i >= 0; i--)
            {
                var p = pulses[i];
                float e = Time.time - p.Start;
                float k;
                // Envelope example: with attack 0.1, hold 0.2 and release 0.4, at e=0.5 k is
                // 1-(0.5-0.3)/0.4=0.5. A zero attack falls straight through to the hold branch.
                if (e < p.Attack) k = e / Mathf.Max(0.0001f, p.Attack);
                else if (e < p.Attack + p.Hold) k = 1f;
                else if (e < p.Attack + p.Hold + p.Release)
                    k = 1f - (e - p.Attack - p.Hold) / Mathf.Max(0.0001f, p.Release);
                else
                {
                    pulses.RemoveAt(i);
                    continue;
                }
                Acc(p, k);
            }
            // Sustained entries always apply at full strength.
            foreach (var p in sustained.Values) Acc(p, 1f);

            bool any = tintAmt > 0.001f || chr > 0.001f || vg > 0.001f || Mathf.Abs(dist) > 0.001f
                || Mathf.Abs(exp) > 0.001f || desat > 0.001f || contrast > 0.001f;
            // With nothing active, the weight drops to 0 and the override values are simply left
            // as they were.
            vol.weight = any ? 1f : 0f;
            if (!any) return;

            if (color != null)
            {
                color.colorFilter.overrideState = true;
                // A tint amount of 0 leaves the filter white, meaning no tint. Desaturation 1 maps
                // to saturation -100, and contrast 1 maps to 100.
                color.colorFilter.value = Color.Lerp(Color.white, tint, Mathf.Clamp01(tintAmt));
                color.saturation.overrideState = true;
                color.saturation.value = -100f * Mathf.Clamp01(desat);
                color.postExposure.overrideState = true;
                color.postExposure.value = Mathf.Clamp(exp, -6f, 6f);
                color.contrast.overrideState = true;
                color.contrast.value = Mathf.Clamp(contrast * 100f, 0f, 100f);
            }
            if (chroma != null) { chroma.intensity.overrideState = true; chroma.intensity.value = Mathf.Clamp01(chr); }
            if (vig != null)
            {
                vig.intensity.overrideState = true; vig.intensity.value = Mathf.Clamp01(vg);
                vig.color.overrideState = true; vig.color.value = vcol;
            }
            if (lens != null) { lens.intensity.overrideState = true; lens.intensity.value = Mathf.Clamp(dist, -1f, 1f); }
        }
    }

    /// <summary>MonoBehaviour host for the mod's coroutines (StartCoroutine isn't always
    /// available off the player; this one never gets destroyed).</summary>
    public class CoroutineHost : MonoBehaviour
    {
        private static CoroutineHost inst;
        /// <summary>
        /// Created on first access as a hidden, unsaved object that survives scene loads.
        /// </summary>
        public static CoroutineHost Instance
        {
            get
            {
                if (inst == null)
                {
                    var go = new GameObject("JJK_Coroutines");
                    DontDestroyOnLoad(go);
                    go.hideFlags = HideFlags.HideAndDontSave;
                    inst = go.AddComponent<CoroutineHost>();
                }
                return inst;
            }
        }
        public static Coroutine Run(System.Collections.IEnumerator r) { return Instance.StartCoroutine(r); }
        /// <summary>
        /// This does nothing if the handle is null or the host was never created.
        /// </summary>
        public static void Stop(Coroutine c) { if (c != null && inst != null) inst.StopCoroutine(c); }
    }

    /// <summary>A short burst of screen static: a full-screen noise image that flickers and fades,
    /// then is destroyed.</summary>
    public class StaticOverlay : MonoBehaviour
    {
        const float Life = 0.45f;
        static Sprite noise;
        UnityEngine.UI.Image img;
        float t;

        /// <summary>
        /// Builds its own overlay canvas with a child image stretched to fill it. The component
        /// sits on the root, so its Destroy removes the canvas and image together.
        /// </summary>
        public static void Play()
        {
            var go = new GameObject("JJK_Static");
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above the HUD (50).
            canvas.sortingOrder = 60;
            var g = new GameObject("Noise", typeof(RectTransform));
            g.transform.SetParent(go.transform, false);
            var rt = (RectTransform)g.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
            var o = go.AddComponent<StaticOverlay>();
            o.img = g.AddComponent<UnityEngine.UI.Image>();
            o.img.sprite = Noise();
            o.img.raycastTarget = false;
        }

        /// <summary>
        /// The noise texture is generated once and cached in a static field for every later burst.
        /// Point filtering keeps the grain blocky when it is stretched.
        /// </summary>
        static Sprite Noise()
        {
            if (noise != null) return noise;
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            var px = new Color32[128 * 128];
            for (int i = 0; i < px.Length; i++)
            {
                byte v = (byte)Random.Range(0, 256);
                px[i] = new Color32(v, v, v, 255);
            }
            tex.SetPixels32(px);
            tex.Apply();
            return noise = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
        }

        void Update()
        {
            t += Time.deltaTime;
            // Flickers between 40% and full strength of a fading peak of 0.5 alpha; the image jumps
            // each frame so the grain crawls.
            img.color = new Color(1f, 1f, 1f, 0.5f * (1f - t / Life) * Random.Range(0.4f, 1f));
            // Jitters the image by up to 40 units each way every frame.
            img.rectTransform.anchoredPosition = new Vector2(Random.Range(-40f, 40f), Random.Range(-40f, 40f));
            if (t >= Life) Destroy(gameObject);
        }
    }
}
