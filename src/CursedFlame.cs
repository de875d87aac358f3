using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace JujutsuCompany
{
    /// Cursed-energy glow as unshaded emissive tongues. Classic: flame-shaped tongues coloured, scaled and tilted toward the camera.
    /// Anime: a dark cyan band with a bright core and a dark rim, drawn as one camera-facing sheet around the body.
    public class CursedFlame : MonoBehaviour
    {
        public static bool AnimeStyle
        {
            // Read on every call; Aura and Burst capture it at creation, so existing flames keep
            // their style.
            get { return Cfg.CursedEnergyLook.Value == CursedEnergyLook.Anime; }
        }

        // The anime base disc: where its round bulb sits along the height and how big it is, from the global flame (round 0) to a body's own aura (round 1).
        static float BulbCentre(float round) { return Mathf.Lerp(0.2f, 0.42f, round); }
        static float BulbRadius(float round) { return Mathf.Lerp(0.25f, 0.42f, round); }

        // Width (fraction of max) at height s: a round bulb capping a tapered tail.
        static float AnimeShape(float s, float round = 0f, float tailK = 1f)
        {
            // Round 0 gives centre 0.2 and radius 0.25: at s = 0 the width is 0.6, at s = 0.2 it
            // is 1, and the bulb ends at s = 0.45. Round 1 gives centre 0.42 and radius 0.42, so
            // the base pinches to zero at s = 0.
            float c = (s - BulbCentre(round)) / BulbRadius(round);
            float bulb = c * c < 1f ? Mathf.Sqrt(1f - c * c) : 0f;
            // The tail starts 0.05 above the bulb's middle, inside the bulb, so no gap shows
            // between them. At round 0 it is 0.5 wide there and tapers to 0 at s = 1.
            float start = BulbCentre(round) + 0.05f;
            float tail = s < start ? 0f : Mathf.Lerp(0.5f, 0.42f, round) * Mathf.Pow(Mathf.Clamp01(1f - (s - start) / (1f - start)), 0.7f);
            return Mathf.Max(bulb, tail * tailK);
        }

        // Classic: bottom-heavy column — widest near the base, fraying toward the tip.
        static float Shape(float s) { return Mathf.Pow(1f - s, 0.85f) * (0.55f + 0.45f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, s / 0.5f))); }
        static readonly AnimationCurve FillShape = BuildShape();
        static AnimationCurve BuildShape()
        {
            Keyframe[] k = new Keyframe[11];
            // The classic fill width curve samples Shape at 11 heights, while the outline calls
            // Shape directly, so both follow the same profile.
            for (int i = 0; i <= 10; i++) { float s = i / 10f; k[i] = new Keyframe(s, Shape(s)); }
            AnimationCurve c = new AnimationCurve(k);
            for (int i = 0; i < k.Length; i++) c.SmoothTangents(i, 0f);
            return c;
        }
        static Material outlineMat;

        class Tongue
        {
            public LineRenderer Fill, Core, Outline;
            public Vector3 Base, Dir;          // local spawn offset and growth axis
            public float H, W;
            public float Age, Life, Phase, Sway, Freq;
            public float SideK, LiftK, DepthK; // sideways / lift / toward-camera offsets
            public float Round;                // anime: 1 for a body's own aura, 0 for the global flame at the player
            public bool FacesYou;              // anime: stand up along the camera's up and face it
            public AnimationCurve FillW, CoreW, OutW; // anime width curves, rebuilt per frame
            public float Tail = 1f;            // anime: scale of the tapered tail
        }
        readonly List<Tongue> tongues = new List<Tongue>();
        Vector3 ext = Vector3.one * 0.3f;
        float size = 1f;
        bool anime, dying, burst;
        float dieT, burstLife, t, dieDur = 0.45f;
        int want;
        float radius;
        const int ASeg = 24;
        static Material animeFill, animeCore, animeRim;
        // anime scratch: centreline samples per slice, and the 48 points / width keys of each of the three layers (two silhouette banks of 24)
        readonly Vector3[] aCenter = new Vector3[ASeg], aRim = new Vector3[48], aCore = new Vector3[48];
        readonly float[] aHalf = new float[ASeg];
        readonly Vector3[] aSide = new Vector3[ASeg];
        readonly Keyframe[] kf = new Keyframe[48], kc = new Keyframe[48], ko = new Keyframe[48];
        readonly Vector3[] aBand = new Vector3[48];

        public static CursedFlame Aura(Transform parent, Vector3 halfSize, bool round = false, bool classic = false)
        {
            GameObject go = new GameObject("JJK_CursedFlame");
            go.transform.SetParent(parent, false);
            CursedFlame c = go.AddComponent<CursedFlame>();
            c.anime = AnimeStyle && !classic;
            // Each half-extent is at least 0.15 so tiny bodies still get a visible aura. For
            // example, (0.3, 0.9, 0.3) gives size 0.6 * 0.8 + 0.27 = 0.75.
            c.ext = Vector3.Max(halfSize, Vector3.one * 0.15f);
            c.size = Mathf.Clamp((c.ext.x + c.ext.z) * 0.8f + c.ext.y * 0.3f, 0.25f, 2f);
            if (c.anime)
            {
                float r = Mathf.Max(c.ext.x, Mathf.Max(c.ext.y, c.ext.z));
                c.radius = r;
                // Only the round global flame queries the ground. Other auras keep groundY at
                // negative infinity and are never lifted.
                c.groundCheck = round;
                if (round)
                {
                    // The global flame around the player: a wide round disc with a short tail, kept above the ground beneath it.
                    float half = r * 1.22f + 0.03f;
                    // The height gives a bulb 5% taller than it is wide, but MarkRing draws the
                    // ring from W alone; the height only decides whether the ring is shown.
                    Tongue g = c.MassTongue(half, half / BulbRadius(1f) * 1.05f, 0f, 0f, 0f, 0.05f, 1f);
                    g.Tail = 0.12f;
                    g.FacesYou = true;   // the ring must wrap whichever way the player looks, or it flattens to a sliver edge-on
                    g.Freq *= 0.6f;
                    return c;
                }
                float hw = r * 1.45f + 0.05f;
                // BulbRadius(0.3) is about 0.301, matching the round value passed last. The bulb
                // then spans 0.301 * H = 1.15 * hw along the height, so it is slightly taller than
                // it is wide.
                c.MassTongue(hw, hw / BulbRadius(0.3f) * 1.15f, 0f, 0f, 0f, 0.35f, 0.3f);
                return c;
            }
            // For example, ext.x + ext.z = 0.6 gives 8.4, rounded to 8 tongues, within 7..22.
            c.want = Mathf.Clamp(Mathf.RoundToInt((c.ext.x + c.ext.z) * 14f), 7, 22);
            return c;
        }

        // One static anime mass: growing straight up, `sway` = lateral edge wobble, `round` = shape preset above.
        Tongue MassTongue(float w, float h, float side, float lift, float depth, float sway, float round)
        {
            Tongue t = Make();
            t.W = w; t.H = h; t.SideK = side; t.LiftK = lift; t.DepthK = depth; t.Sway = sway; t.Round = round;
            t.Dir = Vector3.up;
            // Age never reaches this, so the mass is never treated as expired.
            t.Life = float.MaxValue;   // no expiry
            return t;
        }

        // Classic tongues are camera-facing columns of Seg points.
        const int Seg = 14;
        readonly Vector3[] edge = new Vector3[2 * Seg], center = new Vector3[Seg];

        float groundY = float.NegativeInfinity;
        float nextGround;
        bool groundCheck;
        Transform owner;
        static int solidMask;
        // everything but players, props, enemies, items, non-solid tech and triggers — built once, lazily
        static int SolidMask
        {
            get
            {
                // Zero means the mask hasn't been built; ~nonSolid can only be zero if every layer is
                // listed. Layer names that don't exist return -1 and are skipped.
                if (solidMask != 0) return solidMask;
                int nonSolid = 0;
                foreach (string n in new[] { "Player", "Props", "Enemies", "PlayerRagdoll", "PhysicsObject",
                                             "InteractableObject", "ScanNode", "MapRadar", "UI", "Ignore Raycast",
                                             "Triggers", "Anomaly", "LineOfSight" })
                { int l = LayerMask.NameToLayer(n); if (l >= 0) nonSolid |= 1 << l; }
                return solidMask = ~nonSolid;
            }
        }

        // Keep the flame's rim on solid ground, checked four times a second.
        void UpdateGround(Vector3 origin)
        {
            if (!groundCheck || Time.time < nextGround) return;
            nextGround = Time.time + 0.25f;
            // While no owner is found, the lookup is repeated at every ground check.
            if (owner == null) { Follow f = GetComponentInParent<Follow>(); owner = f != null ? f.Target : null; }
            // nearest hit straight down that isn't the owner or part of them, a loose rigidbody or a grabbable
            RaycastHit[] hits = Physics.RaycastAll(origin + Vector3.up * (ext.y + 0.3f), Vector3.down, ext.y * 2f + 4f,
                                                   SolidMask, QueryTriggerInteraction.Ignore);
            float ground = float.NegativeInfinity;
            float dist = float.MaxValue;
            foreach (RaycastHit h in hits)
            {
                if (owner != null && (h.collider.transform == owner || h.collider.transform.IsChildOf(owner))) continue;
                // Non-kinematic rigidbodies are skipped, so a carried or loose object doesn't
                // count as ground.
                if (h.collider.attachedRigidbody != null && !h.collider.attachedRigidbody.isKinematic) continue;   // carried/loose, owner or not
                if (h.collider.GetComponentInParent<GrabbableObject>() != null) continue;                          // items
                if (h.distance < dist) { dist = h.distance; ground = h.point.y; }
            }
            // never above the bottom of the flame's own extent
            groundY = Mathf.Min(ground, origin.y - ext.y + 0.05f);
            if (float.IsNegativeInfinity(ground)) groundY = float.NegativeInfinity;
        }

        /// <summary>
        /// Calling this again has no effect once the flame is dying. The 0.05 s minimum keeps dieT
        /// / dieDur finite, and destruction waits until the fade has finished.
        /// </summary>
        public void Extinguish(float time, GameObject root = null) { if (dying) return; dying = true; dieDur = Mathf.Max(0.05f, time); Destroy(root != null ? root : gameObject, dieDur + 0.05f); }

        public static CursedFlame Burst(Vector3 at, float size = 1f)
        {
            GameObject go = new GameObject("JJK_CursedBurst"); go.transform.position = at;
            CursedFlame c = go.AddComponent<CursedFlame>();
            // Tongue lifetimes top out at 2 s (anime) or 1.7 s (classic), within burstLife, so
            // every tongue has faded before the object is destroyed.
            c.burst = true; c.anime = AnimeStyle; c.size = size; c.burstLife = c.anime ? 2f : 1.7f;
            int n = c.anime ? 4 : 20;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = UnityEngine.Random.onUnitSphere;
                // y is forced positive and raised by at least 0.35 (anime) or 0.15 before
                // normalising, so bursts always throw upward.
                d.y = Mathf.Abs(d.y) * 0.9f + (c.anime ? 0.35f : 0.15f); d.Normalize();
                Tongue tg = c.Make();
                tg.Base = d * UnityEngine.Random.Range(0.05f, 0.25f) * size;
                tg.Dir = d;
                tg.H = (c.anime ? UnityEngine.Random.Range(1.9f, 2.8f) : UnityEngine.Random.Range(0.9f, 2.1f)) * size;
                tg.W = (c.anime ? UnityEngine.Random.Range(0.5f, 0.75f) : UnityEngine.Random.Range(0.18f, 0.34f)) * size;   // anime: 1:4..1:6
                tg.Life = c.anime ? UnityEngine.Random.Range(1.5f, 2f) : UnityEngine.Random.Range(1.1f, 1.7f);
                // Each tongue sits 1.2 cm nearer the camera than the one before, so overlapping
                // sheets don't share a depth.
                tg.DepthK = i * 0.012f;
            }
            Destroy(go, c.burstLife + 0.2f);
            return c;
        }

        Tongue Make()
        {
            if (anime) return MakeAnime();
            Tongue tg = new Tongue();
            tg.Phase = UnityEngine.Random.Range(0f, 10f);
            tg.Sway = UnityEngine.Random.Range(0.12f, 0.28f);
            tg.Freq = UnityEngine.Random.Range(5f, 9f);
            tg.Fill = GlowFx.Line(new Vector3[Seg], 0.2f, GlowFx.BeamMat(CursedAura.Blue, 2.6f), transform, false);
            tg.Fill.useWorldSpace = true; tg.Fill.widthCurve = FillShape; tg.Fill.numCapVertices = 0;
            tg.Core = GlowFx.Line(new Vector3[Seg], 0.1f, GlowFx.BeamMat(CursedAura.PaleBlue, 3.2f), transform, false);
            tg.Core.useWorldSpace = true; tg.Core.widthCurve = FillShape; tg.Core.numCapVertices = 0;
            tg.Outline = GlowFx.Line(new Vector3[2 * Seg], 0.03f, Outline(), transform, true);
            tg.Outline.useWorldSpace = true; tg.Outline.numCapVertices = 0; tg.Outline.numCornerVertices = 2;
            tongues.Add(tg);
            return tg;
        }

        Tongue MakeAnime()
        {
            // ReferenceEquals tests only the C# reference, so a material Unity has destroyed still
            // counts as created.
            if (ReferenceEquals(animeFill, null)) animeFill = AuraMat(new Color(0.03f, 0.17f, 0.24f), 0f, 1f, 0);   // a dark cyan band
            if (ReferenceEquals(animeCore, null)) animeCore = AuraMat(new Color(0.22f, 0.82f, 0.88f), 0.22f, 1f, 1);  // and a much brighter teal core
            if (ReferenceEquals(animeRim, null)) animeRim = AuraMat(new Color(0, 0f, 0f), 0f, 1f, 2);                 // the dark rim line
            Tongue tg = new Tongue();
            tg.Phase = UnityEngine.Random.Range(0f, 100f);
            tg.Sway = UnityEngine.Random.Range(0.28f, 0.42f);   // lateral edge bowing, as a fraction of height
            tg.Freq = UnityEngine.Random.Range(0.7f, 1.1f);     // much slower than a classic flame
            tg.Fill = AnimeLine(animeFill, "Band", 48, true);
            tg.Core = AnimeLine(animeCore, "Edge", 48, true);
            tg.Outline = AnimeLine(animeRim, "Outline", 48, true);
            tg.FillW = new AnimationCurve(); tg.CoreW = new AnimationCurve(); tg.OutW = new AnimationCurve();
            tongues.Add(tg);
            return tg;
        }

        static Material AuraMat(Color c, float emission, float alpha, int order)
        {
            Material m = new Material(FX.Unlit);
            m.name = "JJK_Aura" + order;
            Color tint = new Color(c.r, c.g, c.b, alpha);
            m.SetColor("_UnlitColor", tint); m.SetColor("_BaseColor", tint); m.SetColor("_Color", tint);
            try
            {
                HDMaterial.SetSurfaceType(m, true);
                m.SetFloat("_EnableFogOnTransparent", 0f);
                // Sort priorities 0 (band), 1 (core) and 2 (rim) draw the rim over the core and
                // the core over the band, matching the toward-camera lifts of 1x, 1.5x and 2x.
                m.SetFloat("_TransparentSortPriority", order);
                m.SetFloat("_TransparentZWrite", 0f);
                m.SetColor("_EmissiveColor", c * emission * 6f);
                m.SetFloat("_EmissiveExposureWeight", 0.6f);
                HDMaterial.ValidateMaterial(m);
                m.DisableKeyword("_ENABLE_FOG_ON_TRANSPARENT");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Aura material: " + e.Message); }
            return m;
        }

        LineRenderer AnimeLine(Material m, string n, int count, bool loop)
        {
            LineRenderer lr = GlowFx.Line(new Vector3[count], 0.2f, m, transform, loop);
            lr.name = n; lr.useWorldSpace = true;
            lr.numCapVertices = loop ? 0 : 8;   // round-capped open ends
            lr.numCornerVertices = 4;
            lr.widthMultiplier = 1f;             // anime widths are world metres, not the classic FX scale
            return lr;
        }

        void Respawn(Tongue tg)
        {
            if (anime)
            {
                // anime: seeds around the body's base
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                tg.Base = new Vector3(Mathf.Cos(a) * ext.x * 0.9f, UnityEngine.Random.Range(-ext.y * 0.9f, -ext.y * 0.2f), Mathf.Sin(a) * ext.z * 0.9f);
                tg.Dir = (Vector3.up + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.12f).normalized;
                tg.H = UnityEngine.Random.Range(0.85f, 1.25f) * (ext.y * 1.5f + 0.45f);
                tg.W = UnityEngine.Random.Range(0.8f, 1.1f) * Mathf.Clamp(size * 0.28f, 0.1f, 0.6f);
                tg.Life = UnityEngine.Random.Range(1.3f, 2.1f); tg.Age = 0f;
                tg.Phase = UnityEngine.Random.Range(0f, 100f);
                return;
            }
            float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            tg.Base = new Vector3(Mathf.Cos(ang) * ext.x * 0.95f, UnityEngine.Random.Range(-ext.y, ext.y * 0.2f), Mathf.Sin(ang) * ext.z * 0.95f);
            Vector3 radial = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            tg.Dir = (Vector3.up + radial * 0.18f).normalized;
            tg.H = UnityEngine.Random.Range(0.7f, 1.4f) * (ext.y * 1.2f + 0.25f);
            tg.W = UnityEngine.Random.Range(0.6f, 1f) * Mathf.Clamp(size * 0.22f, 0.07f, 0.4f);
            tg.Life = UnityEngine.Random.Range(0.6f, 1.1f);
            tg.Age = 0f;
            tg.Phase = UnityEngine.Random.Range(0f, 10f);
        }

        // anime: a centreline growing up from the base, each slice as wide as the bulb-and-tail shape, facing the camera along its growth.
        // Rim, core and band are all offsets of one sheet, so the layers can't drift apart; the whole sheet is lifted if its rim dips below the ground.
        void AnimeFrame(Vector3 origin, Vector3 camPos, Vector3 camUp)
        {
            if (dying) dieT += Time.deltaTime;
            float fade = dying ? 1f - Mathf.SmoothStep(0f, 1f, dieT / dieDur) : 1f;
            Vector3 camDir = (camPos - origin).normalized;
            UpdateGround(origin);
            foreach (Tongue tg in tongues)
            {
                tg.Age += Time.deltaTime;
                float k, L, W;
                Vector3 bottom;
                if (!burst)
                {
                    // Grow in, then hold while gently breathing.
                    k = fade * Mathf.SmoothStep(0f, 1f, t / 0.35f);
                    // Breathing keeps the length within roughly 0.94–1.06 and the width within
                    // roughly 0.97–1.03.
                    float breathe = 0.94f + 0.12f * Mathf.PerlinNoise(t * 1.1f, tg.Phase + 7f);
                    L = tg.H * k * breathe;
                    W = tg.W * (0.35f + 0.65f * k) * (0.97f + 0.06f * Mathf.PerlinNoise(t * 1.6f, tg.Phase + 13f));
                    if (tg.FacesYou)   // stand up along the camera's own up
                    {
                        Vector3 u = Vector3.ProjectOnPlane(camUp, camDir);
                        // Falls back to world up when the camera's up points straight along the
                        // view line.
                        tg.Dir = u.sqrMagnitude > 1e-6f ? u.normalized : Vector3.up;
                    }
                    // the centreline base pulls back so the bulb sits around the origin
                    bottom = origin - tg.Dir * (BulbCentre(tg.Round) * L) + Vector3.up * tg.LiftK + camDir * (radius + 0.03f);
                }
                else
                {
                    // burst: the tongue pops up from its spot, then lets go
                    float u = Mathf.Clamp01(tg.Age / tg.Life);
                    // The tongue rises over the first 16% of its life and fades from 35% to 100%.
                    // At the end k is 0, so the lines switch off.
                    k = Mathf.SmoothStep(0f, 1f, u / 0.16f) * (1f - Mathf.SmoothStep(0.35f, 1f, u));
                    L = tg.H * k;
                    W = tg.W * (0.5f + 0.5f * k);
                    bottom = origin + tg.Base + camDir * (0.05f + tg.DepthK);
                }
                bool on = L > 0.02f;
                tg.Core.enabled = tg.Outline.enabled = tg.Fill.enabled = on;
                if (!on) continue;

                if (tg.FacesYou) { MarkRing(tg, origin + camDir * (radius + 0.03f), camDir, W); continue; }   // ring that stands up with the player and faces the camera
                Vector3 toCam = (camPos - bottom).normalized;             // where the camera is
                Vector3 side = Vector3.Cross(tg.Dir, toCam).normalized;   // across the growth
                // Rim thickness is 13% of W, clamped to 1.2–6 cm. For example, W = 1.128 gives
                // 0.147, which clamps to 0.06.
                float rim = Mathf.Clamp(W * 0.13f, 0.012f, 0.06f);        // rim stroke thickness
                for (int i = 0; i < ASeg; i++)
                {
                    float along = i / (float)(ASeg - 1);
                    float wob = Mathf.PerlinNoise(along * 1.6f - t * tg.Freq, tg.Phase) - 0.5f;   // -.5..+.5, low frequency lateral drifting
                    float edgeNoise = Mathf.PerlinNoise(along * 4.5f - t * tg.Freq * 1.8f, tg.Phase + 31f);   // rim wobbles in and out
                    // Wobble scales with along^1.25, so the base stays put and the tip drifts up
                    // to ±Sway * L.
                    aCenter[i] = bottom + tg.Dir * (L * along) + side * (wob * 2f * tg.Sway * L * Mathf.Pow(along, 1.25f));
                    aHalf[i] = W * AnimeShape(along, tg.Round, tg.Tail) * (0.9f + 0.2f * edgeNoise);
                }
                // the sideways direction of each slice, across the centreline's own tangent
                for (int i = 0; i < ASeg; i++)
                {
                    // Central difference for the tangent, one-sided at both ends. A zero tangent
                    // falls back to the growth axis.
                    Vector3 tan = aCenter[Mathf.Min(i + 1, ASeg - 1)] - aCenter[Mathf.Max(i - 1, 0)];
                    if (tan.sqrMagnitude < 1e-8f) tan = tg.Dir;
                    Vector3 across = Vector3.Cross(tan, toCam);
                    aSide[i] = across.sqrMagnitude > 1e-8f ? across.normalized : side;
                }
                const int p = 48;   // two silhouette banks of 24 slices each (one side first, the other reversed)
                Vector3 lift = toCam * 0.012f;   // layers nudged toward the camera so they clear each other
                float lowest = float.MaxValue;
                for (int i = 0; i < ASeg; i++)
                {
                    float along = i / (float)(ASeg - 1);
                    for (int bank = 0; bank < 2; bank++)
                    {
                        // Bank 0 fills indices 0..23 from base to tip on one side, and bank 1
                        // fills 47..24 on the other. The looped line then runs up one edge and
                        // back down the other, closing at the base.
                        int j = bank == 0 ? i : p - 1 - i;
                        float sign = bank == 0 ? -1f : 1f;
                        float key = j / (p - 1f);
                        float bump = Mathf.PerlinNoise(along * 9f + bank * 13f - t * tg.Freq * 2.5f, tg.Phase + 77f);
                        float half = aHalf[i];
                        // Slices narrower than 2 mm get no core or band and a rim at 30% width, so
                        // the pinched ends don't show thick strokes.
                        bool wide = half > 0.002f;
                        float rimW = rim * (0.45f + 1.4f * bump * bump);
                        Vector3 dir = aSide[i] * sign;
                        aRim[j] = aCenter[i] + dir * half + lift * 2f;
                        ko[j] = new Keyframe(key, wide ? rimW : rimW * 0.3f);
                        float coreW = wide ? rim * (0.35f + 0.35f * (1f - bump)) : 0f;
                        // The core is centred so its outer edge meets the rim's inner edge.
                        float inner = Mathf.Max(0f, half - rimW * 0.5f - coreW * 0.5f);
                        aCore[j] = aCenter[i] + dir * inner + lift * 1.5f;
                        kc[j] = new Keyframe(key, coreW);
                        // the band fills what's left inside the core
                        float bandW = Mathf.Min(Mathf.Max(0f, inner - coreW * 0.5f) * 0.9f, Mathf.Max(W * 0.32f, 0.01f));
                        aBand[j] = aCenter[i] + dir * Mathf.Max(0f, inner - coreW * 0.5f - bandW * 0.5f) + lift;
                        kf[j] = new Keyframe(key, wide ? bandW : 0f);
                        lowest = Mathf.Min(lowest, aRim[j].y - rimW);
                    }
                }
                // With no ground, groundY is negative infinity, so raise is never positive. All
                // three layers move by the same amount, so rim, core and band stay aligned.
                float raise = groundY + 0.02f - lowest;
                if (raise > 0f)
                {
                    Vector3 up = Vector3.up * raise;
                    for (int j = 0; j < p; j++) { aRim[j] += up; aCore[j] += up; aBand[j] += up; }
                }
                tg.Fill.SetPositions(aBand);
                tg.Outline.SetPositions(aRim);
                tg.Core.SetPositions(aCore);
                // The renderer keeps its own copy of the width curve, so the curve is assigned
                // again after its keys change; editing the keys alone would not show.
                tg.FillW.keys = kf; tg.Fill.widthCurve = tg.FillW;
                tg.OutW.keys = ko; tg.Outline.widthCurve = tg.OutW;
                tg.CoreW.keys = kc; tg.Core.widthCurve = tg.CoreW;
            }
        }

        // The ring display on anime (FacesYou): the same layered sheet as a noisy closed loop in the plane facing the camera,
        // starting at its top, with pleats stretching out near the top.
        void MarkRing(Tongue tg, Vector3 centre, Vector3 toCam, float R)
        {
            Vector3 axis = tg.Dir, across = Vector3.Cross(axis, toCam).normalized;
            const int p = 48;
            float rim = Mathf.Clamp(R * 0.13f, 0.012f, 0.06f);
            Vector3 lift = toCam * 0.012f;
            float lowest = float.MaxValue;
            for (int i = 0; i < p; i++)
            {
                // Points are spaced by i/p so the last point doesn't repeat the first, since the
                // looped line closes the gap itself. Key times use i/(p-1) to span 0..1.
                float frac = i / (float)p;
                float ang = Mathf.PI * 0.5f + frac * Mathf.PI * 2f;
                Vector3 radial = across * Mathf.Cos(ang) + axis * Mathf.Sin(ang);
                float wob = Mathf.PerlinNoise(Mathf.Cos(ang) * 1.3f + t * tg.Freq * 0.9f, Mathf.Sin(ang) * 1.3f + tg.Phase);
                // df is the angular distance from straight up in steps of 22°. The pleat adds up
                // to 18% of R at the top (scaled by 0.7..1) and about 37% of that at 22° away.
                float df = Mathf.DeltaAngle(ang * Mathf.Rad2Deg, 90f) / 22f;   // tip at "up" is the stretchiest part of the loop
                float pleat = 0.18f * Mathf.Exp(-df * df) * (0.7f + 0.3f * Mathf.PerlinNoise(t * 1.4f, tg.Phase + 5f));
                float rr = R * (0.9f + 0.2f * wob + pleat);   // rim of the silhouette, with pleats out the top
                float bump = Mathf.PerlinNoise(frac * 14f - t * tg.Freq * 2.2f, tg.Phase + 77f);
                float rimW = rim * (0.45f + 1.4f * bump * bump), coreW = rim * (0.35f + 0.35f * (1f - bump)), bandW = Mathf.Max(0.008f, R * 0.17f);
                float inner = rr - rimW * 0.5f - coreW * 0.5f;
                float tt = i / (float)(p - 1);
                aRim[i] = centre + radial * rr + lift * 2f; ko[i] = new Keyframe(tt, rimW);
                aCore[i] = centre + radial * inner + lift * 1.5f; kc[i] = new Keyframe(tt, coreW);
                // the band sits inside the core
                aBand[i] = centre + radial * Mathf.Max(0f, inner - coreW * 0.5f - bandW * 0.5f) + lift; kf[i] = new Keyframe(tt, bandW);
                lowest = Mathf.Min(lowest, aRim[i].y - rimW);
            }
            float raise = groundY + 0.02f - lowest;
            if (raise > 0f)
            {
                Vector3 up = Vector3.up * raise;
                for (int i = 0; i < p; i++) { aRim[i] += up; aCore[i] += up; aBand[i] += up; }
            }
            tg.Fill.SetPositions(aBand);
            tg.Outline.SetPositions(aRim);
            tg.Core.SetPositions(aCore);
            tg.FillW.keys = kf; tg.Fill.widthCurve = tg.FillW;
            tg.OutW.keys = ko; tg.Outline.widthCurve = tg.OutW;
            tg.CoreW.keys = kc; tg.Core.widthCurve = tg.CoreW;
        }

        static Material Outline()
        {
            return outlineMat ?? (outlineMat = FX.Glow(new Color(0.008f, 0.008f, 0.025f), 0f, 1f));
        }

        void LateUpdate()
        {
            t += Time.deltaTime;
            // keep the classic tongue count topped up (anime keeps its fixed banks)
            if (!burst && !anime)
            {
                // New tongues start at a random age so they don't all grow in step.
                while (tongues.Count < want)
                {
                    Tongue tg = Make();
                    Respawn(tg);
                    tg.Age = UnityEngine.Random.Range(0f, tg.Life);
                }
            }

            // Uses the main camera first, then the local player's gameplay camera. With neither,
            // it uses a point 5 m back along -Z and world up.
            Transform cam = Camera.main != null ? Camera.main.transform : (JJK.Local != null ? JJK.Local.gameplayCamera.transform : null);
            Vector3 camPos = cam != null ? cam.position : transform.position - Vector3.forward * 5f;
            Vector3 origin = transform.position;
            // The anime path advances its own dying timer and fade and skips everything below.
            if (anime) { AnimeFrame(origin, camPos, cam != null ? cam.up : Vector3.up); return; }
            if (dying) dieT += Time.deltaTime;
            float fade = dying ? 1f - Mathf.SmoothStep(0f, 1f, dieT / dieDur) : 1f;
            foreach (Tongue tg in tongues)
            {
                tg.Age += Time.deltaTime;
                // Burst tongues never respawn; past their life k is 0 and they stay hidden.
                if (!burst && tg.Age >= tg.Life) Respawn(tg);
                float u = Mathf.Clamp01(tg.Age / tg.Life);
                float k = burst ? Mathf.SmoothStep(0f, 1f, u / 0.14f) * (1f - Mathf.SmoothStep(0.3f, 1f, u))       // pop, throw out, fade
                                : Mathf.SmoothStep(0f, 1f, u / 0.3f) * (1f - Mathf.SmoothStep(0.65f, 1f, u));      // grow, dance, wither (then respawn)

                // flicker the tongue length
                float flicker = 0.85f + 0.15f * Mathf.PerlinNoise(t * 9f, tg.Phase);
                // Dying shortens the length only; the width still follows k.
                float H = tg.H * k * flicker * fade;
                float w = tg.W * (0.55f + 0.45f * k);
                bool on = H > 0.01f;
                tg.Fill.enabled = tg.Core.enabled = tg.Outline.enabled = on;
                if (!on) continue;

                Vector3 anchor = origin + tg.Base;
                Vector3 dir = (camPos - anchor).normalized;              // toward the viewer
                Vector3 side = Vector3.Cross(tg.Dir, dir);               // in the plane facing the viewer
                // Falls back when the growth axis points straight at the camera.
                if (side.sqrMagnitude < 0.001f) side = Vector3.Cross(tg.Dir, Vector3.forward);
                side.Normalize();

                // wavy centerline — lateral wobble grows toward the tip, viewer-facing
                for (int i = 0; i < Seg; i++)
                {
                    float s = i / (Seg - 1f);
                    // Wobble grows linearly from zero at the base to Sway * H at the tip.
                    float wob = Mathf.Sin(tg.Phase + s * 3.2f - t * tg.Freq) * tg.Sway * s * H;
                    center[i] = anchor + tg.Dir * (H * s) + side * wob;
                }
                tg.Fill.SetPositions(center);
                tg.Fill.widthMultiplier = w * 2f;
                tg.Core.SetPositions(center);
                tg.Core.widthMultiplier = w * 0.9f;
                // outline loop: out along the right half (base to tip)… and back along the left half (tip to base)
                for (int i = 0; i < Seg; i++)
                {
                    // The full outline width is 2 * Shape * w * 1.02, just over the fill's w * 2 *
                    // Shape.
                    float half = Shape(i / (Seg - 1f)) * w * 1.02f;      // slightly bigger so it shows past the fill
                    edge[i] = center[i] - side * half;
                    edge[2 * Seg - 1 - i] = center[i] + side * half;
                }
                tg.Outline.SetPositions(edge);
                // Outline thickness is 20% of w, clamped to 1.2–5 cm.
                tg.Outline.widthMultiplier = Mathf.Clamp(w * 0.2f, 0.012f, 0.05f);
            }
        }
    }
}
