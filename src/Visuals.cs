/*
 * Builds soft white alpha-mask sprites for HUD technique art and spawns the world, sound and
 * camera effects for the techniques. HudArt computes each mask pixel by pixel from hashed value
 * noise on its first request and returns the cached sprite afterwards. Visuals combines FX,
 * SoundBank and PostFx calls at positions taken from players and enemies, and applies camera
 * shakes and screen flashes only when the player involved is the local one. The vortices
 * dictionary holds at most one capture vortex per player index, so CaptureBegin replaces any
 * earlier one and CaptureEnd removes it. Homing and CaptureVortex move their objects every frame,
 * and ForceField spawns a ring that a Fader widens and fades.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace JujutsuCompany
{
    // ================================================================== Hud art

    /// <summary>
    /// Procedurally built high-quality soft alpha masks for techniques (brush stroke,
    /// smear, enso circle, soft disc). Built from hash-value noise; cached once.
    /// </summary>
    public static class HudArt
    {
        /// <summary>
        /// Integer hash mapped to (0, 1]: the masked product lies in [0, 2^31), dividing by 2^30
        /// gives [0, 2), and halving it and subtracting from 1 leaves (0, 1]. The multiplications
        /// overflow and wrap, as C# integers do outside a checked context, and the mask then clears
        /// the sign bit.
        /// </summary>
        private static float Hash(int n)
        {
            n = (n << 13) ^ n;
            return 1f - (((n * (n * n * 15731 + 789221) + 1376312589) & 0x7fffffff) / 1073741824f) * 0.5f;
        }

        /// <summary>
        /// One-dimensional value noise. It hashes the two integer lattice points around x, with the
        /// seed shifting the hash input, and blends them with a smoothstep weight, so the result
        /// stays in (0, 1] and is continuous. For x = 2.25 the weight is 0.25² × (3 − 0.5) = 0.156.
        /// </summary>
        private static float Noise1(float x, int seed)
        {
            int i = Mathf.FloorToInt(x);
            float f = x - i;
            f = f * f * (3f - 2f * f);
            return Mathf.Lerp(Hash(i * 57 + seed * 131), Hash((i + 1) * 57 + seed * 131), f);
        }

        /// <summary>
        /// Centre pivot, 100 pixels per unit and a full-rect mesh, so the whole texture,
        /// transparent margins included, is drawn as a quad.
        /// </summary>
        private static Sprite Make(Texture2D t)
        {
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
        }

        private static Texture2D NewTex(int w, int h)
        {
            // Mipmapped RGBA32. Clamp wrapping stops bilinear filtering from bleeding the opposite
            // edge into soft borders.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.name = "JJK_HudArt";
            return t;
        }

        /// <summary>
        /// Lazily built caches, each filled on the first get of its property and returned unchanged
        /// afterwards.
        /// </summary>
        private static Sprite stroke, smear, enso, disc, glow;

        /// <summary>Horizontal brush stroke: round fan tip on the left, long pointed dragged tail fading to the right.</summary>
        public static Sprite Stroke
        {
            get
            {
                // Columns run left to right along the stroke (u from 0 to 1), and each column gets
                // its own width, centre line and dryness.
                if (stroke != null) return stroke;
                var t = NewTex(512, 64);
                var px = new Color32[512 * 64];
                for (int x = 0; x < 512; x++)
                {
                    float u = x / 511f;
                    // Taper envelope: it rises from 0 to 1 over the first 3.5% of the length (the
                    // 0.45 power makes the tip round), and it falls from 1 at u = 0.8 to 0 at the
                    // right edge.
                    float body = Mathf.Pow(Mathf.Clamp01(u / 0.035f), 0.45f) * Mathf.Pow(Mathf.Clamp01((1f - u) / 0.2f), 0.75f);
                    // Half-width in pixels, at most 27.52 out of the 32-pixel half-height, with
                    // noise trimming up to 12%. At u = 0.5 it lies between about 24.2 and 27.52.
                    float halfW = 27.52f * body * (0.88f + 0.12f * Noise1(u * 24f, 3));
                    // The centre line wanders slowly by up to ±2.56 pixels around row 32.
                    float center = 32f + (Noise1(u * 3f, 9) - 0.5f) * 64f * 0.08f;
                    // Dryness threshold: zero up to u = 0.72, then it rises smoothly to 0.75 at
                    // the right edge, so holes appear only in the tail.
                    float dryThresh = Mathf.SmoothStep(0f, 1f, (u - 0.72f) / 0.28f) * 0.75f;
                    for (int y = 0; y < 64; y++)
                    {
                        float d = Mathf.Abs(y + 0.5f - center);
                        // Coverage with a one-pixel antialiased edge: full at least half a pixel
                        // inside halfW and zero half a pixel outside.
                        float a = Mathf.Clamp01(halfW - d + 0.5f);
                        // Pixels outside the stroke stay white with zero alpha, so tinting a
                        // sprite colour affects only the mask.
                        if (a <= 0f) { px[y * 512 + x] = new Color32(255, 255, 255, 0); continue; }
                        // Dry-brush holes: they grow towards the tail.
                        float hole = Noise1(y * 0.9f, 17) * 0.7f + Noise1(u * 40f + y * 3.1f, 23) * 0.3f;
                        // Noise values below the threshold fade over a 0.08 band. Any value 0.08
                        // or more below it gives full transparency.
                        if (hole < dryThresh) a *= Mathf.Clamp01((hole - dryThresh + 0.08f) / 0.08f);
                        // This term depends only on the row, so it gives horizontal bristle
                        // streaks through 82%–100% opacity.
                        a *= 0.82f + 0.18f * Noise1(y * 0.6f + 40f, 5);
                        // Row-major index (y × width + x), which is the order SetPixels32 expects.
                        px[y * 512 + x] = new Color32(255, 255, 255, (byte)(a * 255));
                    }
                }
                t.SetPixels32(px); t.Apply();
                return stroke = Make(t);
            }
        }

        /// <summary>Soft, noisy superellipse smear.</summary>
        public static Sprite Smear
        {
            get
            {
                if (smear != null) return smear;
                var t = NewTex(256, 128);
                var px = new Color32[256 * 128];
                for (int x = 0; x < 256; x++)
                    for (int y = 0; y < 128; y++)
                    {
                        // Normalised coordinates in [-1, 1], with the centre of the texture at 0.
                        float nx = x / 255f * 2f - 1f, ny = y / 127f * 2f - 1f;
                        // Semi-axes that vary with position, so the outline is uneven instead of a
                        // clean rounded rectangle.
                        float maxX = 0.82f + 0.12f * Noise1(x * 0.08f, 41);
                        float maxY = 0.78f + 0.18f * Noise1(x * 0.05f + y * 0.01f, 7);
                        // superellipse with a little noise on its edges
                        float e = Mathf.Sqrt(Mathf.Pow(Mathf.Abs(nx) / maxX, 4f) + Mathf.Pow(Mathf.Abs(ny) / maxY, 4f));
                        // e is below 1 inside the shape. Alpha is full for e ≤ 0.8 and ramps down
                        // to zero at e = 1, so e = 0.9 gives 0.5.
                        float a = Mathf.Clamp01((1f - e) * 5f);
                        a *= 0.85f + 0.15f * Noise1(y * 0.7f + x * 0.02f, 13);
                        px[y * 256 + x] = new Color32(255, 255, 255, (byte)(a * 255));
                    }
                t.SetPixels32(px); t.Apply();
                return smear = Make(t);
            }
        }

        /// <summary>Ink enso circle mark with an incomplete gap.</summary>
        public static Sprite Enso
        {
            get
            {
                if (enso != null) return enso;
                int s = 160;
                var t = NewTex(s, s);
                var px = new Color32[s * s];
                // Ring radius of 60.8 pixels, leaving room for the stroke width and wobble inside
                // the 80-pixel half-size.
                float radius = s * 0.38f;
                for (int y = 0; y < s; y++)
                    for (int x = 0; x < s; x++)
                    {
                        float dx = x + 0.5f - s / 2f, dy = y + 0.5f - s / 2f;
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        // Angle in turns, rotated by 0.08 turn and wrapped to [0, 1), which places
                        // where the brush starts and where the gap falls.
                        float ang = Mathf.Repeat(Mathf.Atan2(dy, dx) / (Mathf.PI * 2) - 0.08f, 1f);
                        float drawn = 0.93f; // fraction of the circle that is drawn
                        float a = 0f;
                        // Angles from 0.93 to 1 stay transparent, which makes the 7% gap in the
                        // circle.
                        if (ang < drawn)
                        {
                            // gt is the progress along the drawn arc, from 0 at the start of the
                            // stroke to 1 at its end.
                            float gt = ang / drawn;
                            // Width shrinks from 13.6 pixels at the start to 5.6 at the end. The
                            // clamp begins the stroke at half width and reaches full width at gt =
                            // 0.02.
                            float w = s * (0.085f - 0.05f * gt) * Mathf.Clamp01(gt / 0.04f + 0.5f);
                            // Over the last 15% the width drops further to 30% of itself, so the
                            // end of the stroke thins out.
                            if (gt > 0.85f) w *= Mathf.Clamp01((1f - gt) / 0.15f) * 0.7f + 0.3f;
                            // The radius wobbles by ±2 pixels and drifts outward by up to 1.92
                            // pixels, so the end does not meet the start.
                            float r = radius + (Noise1(gt * 9f, 31) - 0.5f) * s * 0.025f + gt * s * 0.012f;
                            a = Mathf.Clamp01(w - Mathf.Abs(d - r) + 0.5f);
                            float dry = Mathf.SmoothStep(0f, 1f, (gt - 0.6f) / 0.4f) * 0.6f;
                            // The hole noise is sampled along the radial offset, so dry gaps form
                            // streaks that run along the stroke, growing after gt = 0.6.
                            float hole = Noise1((d - r) * 1.3f + 50f, 19);
                            if (hole < dry) a *= Mathf.Clamp01((hole - dry + 0.1f) / 0.1f);
                        }
                        px[y * s + x] = new Color32(255, 255, 255, (byte)(a * 255));
                    }
                t.SetPixels32(px); t.Apply();
                return enso = Make(t);
            }
        }

        public static Sprite Disc
        {
            get
            {
                if (disc != null) return disc;
                int s = 128; var t = NewTex(s, s); var px = new Color32[s * s];
                for (int y = 0; y < s; y++)
                    for (int x = 0; x < s; x++)
                    {
                        float dx = x + 0.5f - 64, dy = y + 0.5f - 64;
                        // Solid disc of radius 63 centred at pixel 64, with a one-pixel soft edge.
                        float a = Mathf.Clamp01(63f - Mathf.Sqrt(dx * dx + dy * dy));
                        px[y * s + x] = new Color32(255, 255, 255, (byte)(a * 255));
                    }
                t.SetPixels32(px); t.Apply();
                return disc = Make(t);
            }
        }

        public static Sprite Glow
        {
            get
            {
                if (glow != null) return glow;
                int s = 64; var t = NewTex(s, s); var px = new Color32[s * s];
                for (int y = 0; y < s; y++)
                    for (int x = 0; x < s; x++)
                    {
                        // Distance is normalised so that 1 is the inscribed circle. Alpha falls
                        // off quadratically to zero there and stays zero in the corners.
                        float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                        float d = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                        float a = d * d;
                        px[y * s + x] = new Color32(255, 255, 255, (byte)(a * 255));
                    }
                t.SetPixels32(px); t.Apply();
                return glow = Make(t);
            }
        }
    }

    // ================================================================== Effects

    public static class Visuals
    {
        /// <summary>
        /// Dark red used for the blood particles in Slash and DomainHit.
        /// </summary>
        public static readonly Color Blood = new Color(0.32f, 0.01f, 0.01f);

        /// <summary>
        /// Point in front of, right of and below the view, used as the casting hand. The player
        /// transform stands in when there is no gameplay camera.
        /// </summary>
        public static Vector3 Hand(PlayerControllerB p)
        {
            var cam = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            return cam.position + cam.forward * 0.6f + cam.right * 0.25f - cam.up * 0.25f;
        }

        public static Vector3 Chest(PlayerControllerB p)
        {
            // 1.2 m above the player transform's position.
            return p.transform.position + Vector3.up * 1.2f;
        }

        /// <summary>
        /// Any grade without a case here is drawn in white.
        /// </summary>
        private static Color GradeColor(Grade g)
        {
            switch (g)
            {
                case Grade.Low: return new Color(0.45f, 0.5f, 0.75f);
                case Grade.Moderate: return FX.Blue;
                case Grade.High: return FX.Purple;
                case Grade.SixEyes: return new Color(0.4f, 0.95f, 1f);
            }
            return Color.white;
        }

        /// <summary>
        /// Six Eyes gets a larger shockwave, twice as many particles, a brighter light and its own
        /// sound. The shake and screen flash are for the awakening player's own camera only.
        /// </summary>
        public static void Awaken(PlayerControllerB p, Grade g)
        {
            var pos = Chest(p);
            Color col = GradeColor(g);
            FX.Shockwave(pos, col, g == Grade.SixEyes ? 9f : 5f, 0.9f, 0.45f);
            FX.Particles(pos, col, g == Grade.SixEyes ? 90 : 45, 6f, 0.12f, 1.2f, 0f, 0.5f, -0.3f, null, 1f, false, 2f);
            FX.FlashLight(pos, col, g == Grade.SixEyes ? 60000 : 25000, 14f, 1.4f);
            SoundBank.PlayAt(g == Grade.SixEyes ? "six_eyes" : "awaken", pos, 1f, 40);
            if (p == JJK.Local)
            {
                FX.Shake(g == Grade.SixEyes ? ScreenShakeType.Big : ScreenShakeType.Small);
                PostFx.Flash(col, 0.6f, 0.05f, 0.25f, 1.2f, 0.8f, 0.35f, 0f, 0f, 0f, 0f, col * 0.4f);
            }
        }

        /// <summary>Transparent force field radiating from the participant — no fireball (Infinity).</summary>
        public static void InfinityRipple(Vector3 center, Vector3 dir, float radius, int playerIdx)
        {
            // If the index resolves to no player, the ripple stays in world space instead of
            // following someone.
            var owner = JJK.PlayerByIndex(playerIdx);
            ForceField.Spawn(center, dir, radius, owner != null ? owner.transform : null);
        }

        /// <summary>Cleave / Dismantle visual: a cut line (sometimes with a second branch), blood and sparks on a hit, and an optional scar.</summary>
        public static void Slash(Vector3 center, Vector3 dir, float length, bool hit, bool scar, Vector3 normal)
        {
            FX.Cut(center, dir, length, 0.35f);
            // Half the time a second, shorter cut branches off, tilted up to 14° about the
            // horizontal axis across the cut.
            if (Random.value < 0.5f)
            {
                var branchDir = Quaternion.AngleAxis(Random.Range(-14f, 14f), Vector3.Cross(dir, Vector3.up).normalized) * dir;
                FX.Cut(center + Random.insideUnitSphere * 0.12f, branchDir, length * 0.7f, 0.35f, 0.7f, false, Random.value < 0.35f);
            }
            if (hit)
            {
                FX.Particles(center, Blood, 26, 4.5f, 0.08f, 0.7f, 0f, 0.25f, 1.2f, null, 1f, false, 0f);
                FX.Particles(center, FX.White, 10, 6f, 0.03f, 0.25f, 0f, 0.15f, 0f, null, 1f, false, 1f);
                SoundBank.PlayAt("slash_hit", center, 0.9f, 30f, Random.Range(0.9f, 1.1f));
            }
            // A scar is drawn only when a surface normal was supplied (length above 0.1), so a
            // zero normal means no mark.
            if (scar && normal.sqrMagnitude > 0.01f)
                FX.Scar(center, normal, dir, length * 0.8f, 8f);
        }

        /// <summary>Domain-hit flurry around the victim.</summary>
        public static void DomainHit(Vector3 center)
        {
            // The integer Random.Range excludes its upper bound, so this makes 4 to 7 cuts.
            int n = Random.Range(4, 8);
            for (int i = 0; i < n; i++)
            {
                var off = Random.insideUnitSphere * 0.5f;
                // Vertical spread is squashed to 30% so the cuts lean toward the horizontal.
                var dir = Random.onUnitSphere; dir.y *= 0.3f;
                FX.Cut(center + off, FX.CutDirection(dir, 70f), Random.Range(1.5f, 3.5f), Random.Range(0.3f, 0.55f), Random.Range(0.8f, 1.4f), false, Random.value < 0.5f);
            }
            FX.Particles(center, Blood, 30, 4f, 0.09f, 0.8f, 0f, 0.4f, 1.2f, null, 1f, false, 0f);
            SoundBank.PlayAt("flurry", center, 0.85f, 35f, Random.Range(0.92f, 1.08f));
        }

        /// <summary>
        /// Capture vortex per player index. CaptureBegin adds an entry and CaptureEnd removes it.
        /// </summary>
        private static readonly Dictionary<int, GameObject> vortices = new Dictionary<int, GameObject>();

        public static void CaptureBegin(int playerIdx, ulong enemyId, float duration)
        {
            // tear down any earlier vortex of this player first so none are left dangling.
            CaptureEndVisual(playerIdx);
            var enemy = Net.FindEnemy(enemyId);
            var player = JJK.PlayerByIndex(playerIdx);
            // After the teardown above, a missing enemy or player means no vortex is made and no
            // entry is recorded.
            if (enemy == null || player == null) return;
            var vo = new GameObject("JJK_CaptureVortex");
            // Parented to the enemy so the vortex follows it. Setting the world position
            // afterwards centres it on the enemy's body.
            vo.transform.SetParent(enemy.transform, false);
            vo.transform.position = WorldOps.EnemyCenter(enemy);
            var cv = vo.AddComponent<CaptureVortex>();
            // These are set before Start runs, which happens on a later frame, so
            // CaptureVortex.Start sees the real Duration.
            cv.Player = player; cv.Enemy = enemy; cv.Duration = duration;
            vortices[playerIdx] = vo;
        }

        /// <summary>Tears down the in-flight capture visual for a player.</summary>
        private static void CaptureEndVisual(int playerIdx)
        {
            GameObject old;
            // Destroys and forgets this player's vortex if it has one. Calling it with no entry
            // does nothing.
            if (vortices.TryGetValue(playerIdx, out old)) { FX.Destroy(old); vortices.Remove(playerIdx); }
        }

        public static void CaptureEnd(int playerIdx, bool success, Vector3 pos)
        {
            // The vortex is always removed, whether the capture succeeded or failed.
            CaptureEndVisual(playerIdx);
            if (!success)
            {
                SoundBank.PlayAt("capture_fail", pos, 0.8f, 25);
                return;
            }
            // Success: a black sphere collapses from 3 to 0.05 in 0.45 s, while particles, light
            // and a shockwave go off around it.
            var collapse = FX.Sphere(pos, 3f, FX.GlowInstance(FX.Black, 0f, 0.95f));
            var f = collapse.AddComponent<Fader>(); f.Life = 0.45f; f.ScaleFrom = 3f; f.ScaleTo = 0.05f;
            FX.Particles(pos, FX.CurseViolet, 60, 7f, 0.12f, 0.5f, 0f, 2.5f, 0f, null, 1f, true, 2f);
            FX.FlashLight(pos, FX.Purple, 30000, 12f, 0.8f);
            FX.Shockwave(pos, FX.CurseViolet, 6f, 0.6f, 0.3f);
            SoundBank.PlayAt("capture_done", pos, 1f, 40);

            var owner = JJK.PlayerByIndex(playerIdx);
            if (owner != null)
            {
                // A violet orb flies from the capture point to the owner's chest height and
                // destroys itself on arrival.
                var orb = FX.Sphere(pos, 0.35f, FX.Glow(FX.CurseViolet, 3f, 1f));
                var hom = orb.AddComponent<Homing>();
                hom.Target = owner.transform; hom.Offset = Vector3.up * 1.2f;
                if (owner == JJK.Local)
                {
                    FX.Shake(ScreenShakeType.Small);
                    PostFx.Flash(FX.CurseViolet, 0.5f, 0.05f, 0.1f, 0.7f, 0.6f, 0f);
                }
            }
        }

        /// <summary>Released spirit: an expanding dark sphere, a purple shockwave, particles, light and a camera shake.</summary>
        public static void ReleaseSpirit(Vector3 pos)
        {
            // Effects are centred 1 m above the given position.
            var center = pos + Vector3.up;
            var burst = FX.Sphere(center, 0.2f, FX.GlowInstance(FX.Black, 0f, 0.95f));
            // The dark sphere expands from 0.2 to 3.5 over 0.7 s as it fades.
            var f = burst.AddComponent<Fader>(); f.Life = 0.7f; f.ScaleFrom = 0.2f; f.ScaleTo = 3.5f; f.FadeAlpha = true;
            FX.Shockwave(center, FX.Purple, 7f, 0.7f, 0.35f);
            FX.Particles(center, FX.CurseViolet, 80, 6f, 0.15f, 1.2f, 0f, 0.6f, -0.4f, null, 1f, false, 2f);
            FX.FlashLight(center, FX.Purple, 40000, 14f, 1f);
            SoundBank.PlayAt("release", center, 1f, 45);
            FX.ShakeAt(center, 8f, 20f, false);
        }

        /// <summary>A servant's strike: three purple slash lines and curse particles at the hit spot.</summary>
        public static void AllyAttack(Vector3 from, Vector3 to)
        {
            var dir = (to - from).normalized;
            var side = Vector3.Cross(dir, Vector3.up).normalized;
            for (int i = -1; i <= 1; i++)
            {
                var off = side * (i * 0.18f);
                FX.FlashLine(new[] { to + off + Vector3.up * 0.7f, to + off - Vector3.up * 0.7f + dir * 0.3f }, 0.04f, FX.Purple, 0.25f, 3f);
            }
            FX.Particles(to, FX.CurseViolet, 12, 3f, 0.08f, 0.4f, 0f, 0.2f, 0f, null, 1f, false, 2f);
            SoundBank.PlayAt("ally_hit", to, 0.8f, 25, Random.Range(0.85f, 1.1f));
        }

        /// <summary>
        /// Boogie Woogie's clap: a clap sound and a sparkle on the casting hand, then a blue
        /// burst and swap sound at each position that switches places.
        /// </summary>
        public static void Clap(int playerIdx, Vector3 a, Vector3 b)
        {
            var p = JJK.PlayerByIndex(playerIdx);
            if (p != null)
            {
                SoundBank.PlayAt("boogie_clap", Chest(p), 1f, 60, Random.Range(0.97f, 1.03f));
                FX.Particles(Hand(p), FX.Gold, 10, 2f, 0.05f, 0.3f, 0f, 0.2f, 0f);
            }

            foreach (var t in new[] { a, b })
            {
                // A zero vector means there is no position on that side, so no burst or sound
                // plays there.
                if (t == Vector3.zero) continue;
                // a blue burst at each creature that switches places, with the swap sound on top of it.
                CursedAura.Burst(t + Vector3.up * 0.9f, 1f);
                // Falls back to the boogie_swap clip when boogie_switch is not loaded.
                SoundBank.PlayAt(SoundBank.Get("boogie_switch") != null ? "boogie_switch" : "boogie_swap",
                    t, 0.9f, 35, Random.Range(0.96f, 1.04f));
            }

            var me = JJK.Local;
            // The flash triggers when the local player is within 2 m of either swap point.
            if (me != null && (Vector3.Distance(me.transform.position, a) < 2f || Vector3.Distance(me.transform.position, b) < 2f))
            {
                // brief blue flash when standing near a swapped spot
                PostFx.Flash(CursedAura.Blue, 0.35f, 0.02f, 0.05f, 0.35f, 1f, 0f, -0.25f);
            }
        }

        // ------------------------------------------------------------- Black Flash

        /// <summary>Red and black aura with a red light around the player during the counter stance.</summary>
        public static void CounterStance(int playerIdx, float duration)
        {
            var p = JJK.PlayerByIndex(playerIdx);
            if (p == null) return;
            // Aura holder 1 m above the player's feet. It is parented so the particles and light
            // move with them, and it is destroyed once the stance ends.
            var o = new GameObject("JJK_CounterAura");
            o.transform.SetParent(p.transform, false);
            o.transform.localPosition = Vector3.up * 1f;
            FX.Particles(o.transform.position, FX.Red, 0, 1.5f, 0.06f, 0.5f, 40f, 0.6f, -0.6f, o.transform, duration);
            FX.Particles(o.transform.position, FX.Black, 0, 1.2f, 0.09f, 0.6f, 30f, 0.7f, -0.4f, o.transform, duration);
            FX.AddLight(o, FX.Red, 2500, 4f);
            Object.Destroy(o, duration);
            SoundBank.PlayAt("counter_stance", Chest(p), 1f, 30);
            if (p == JJK.Local)
                PostFx.Flash(FX.BloodRed, 0.25f, 0.1f, Mathf.Max(0f, duration - 0.6f), 0.5f, 0f, 0.35f, 0f, 0f, 0f, 0f, FX.BloodRed * 0.5f);
        }

        /// <summary>The windup before the strike lands: holds the target in place, poses the
        /// punch and shakes nearby cameras.</summary>
        public static void BlackFlashWindup(int playerIdx, EnemyAI e, float hold)
        {
            var p = JJK.PlayerByIndex(playerIdx);
            // Effect position: the enemy's centre, or failing that the striker's chest, or the
            // world origin.
            var pos = e != null ? WorldOps.EnemyCenter(e) : p != null ? Chest(p) : Vector3.zero;
            // the full clip starts at the windup when it is present and alternative sounds are off
            if (!Cfg.AlternativeSounds.Value && SoundBank.Get("black_flash_vfx") != null)
                SoundBank.PlayAt("black_flash_vfx", pos, 1f, 70);
            if (e != null) BlackFlashHold.Begin(e, hold);
            // The punch aims at the enemy when there is one. Otherwise null is passed as the
            // direction.
            if (p != null) ArmPoser.PunchWindup(p, hold, e != null ? pos - p.transform.position : (Vector3?)null);
            FX.ShakeAt(pos, 6f, 15f, false);
            if (p == JJK.Local)
                PostFx.Flash(FX.BloodRed, 0.3f, 0.2f, hold - 0.3f, 0.1f, 0f, 0.5f, 0f, 0f, 0.6f, 0f, Color.black);
        }

        /// <summary>
        /// The black flash (黒閃): red and black lightning arcs from the strike point, a blood-red
        /// flare, a black implosion, a red camera flash and a heavy sound.
        /// </summary>
        public static void BlackFlash(int playerIdx, Vector3 pos)
        {
            var p = JJK.PlayerByIndex(playerIdx);
            // Lightning starts at the strike point when no striker is found.
            ArmPoser.PunchHit(p, pos);
            Vector3 handPos = p != null ? Hand(p) : pos;

            // lightning from the strike point and from the striker's fist
            for (int i = 0; i < 7; i++)
            {
                var src = pos + Random.onUnitSphere * Random.Range(1.5f, 3.5f);
                FX.Lightning(pos, src, i % 2 == 0 ? FX.Black : FX.Red, 0.07f, 0.45f, 1);
            }
            FX.Lightning(handPos, pos, FX.Red, 0.09f, 0.35f, 2);
            FX.Lightning(handPos, pos, FX.Black, 0.12f, 0.4f, 2);

            // black implosion core
            var core = FX.Sphere(pos, 0.3f, FX.GlowInstance(FX.Black, 0f, 0.9f));
            // The black core expands from 0.3 to 4 in 0.35 s while fading.
            var f = core.AddComponent<Fader>(); f.Life = 0.35f; f.ScaleFrom = 0.3f; f.ScaleTo = 4f; f.FadeAlpha = true;

            // blood-red shockwave + flare
            FX.Shockwave(pos, FX.Red, 6f, 0.5f, 0.4f);
            FX.Particles(pos, FX.Red, 50, 9f, 0.08f, 0.5f, 0f, 0.3f, 0f);
            FX.Particles(pos, FX.Black, 50, 7f, 0.12f, 0.6f, 0f, 0.3f, 0f);
            FX.FlashLight(pos, FX.Red, 90000, 18f, 0.6f);

            // a short-lived, soft aura halo (not a lingering exploding lamp)
            var halo = FX.Sphere(pos, 0.3f, FX.GlowInstance(new Color(0.6f, 0.02f, 0.02f), 2f, 0.7f));
            var haloFader = halo.AddComponent<Fader>();
            haloFader.Life = 0.5f; haloFader.ScaleFrom = 0.5f; haloFader.ScaleTo = 7f; haloFader.FadeAlpha = true;

            // a wider ring of lightning
            for (int i = 0; i < 6; i++)
            {
                var src = pos + Random.onUnitSphere * Random.Range(3f, 6f);
                FX.Lightning(pos, src, i % 2 == 0 ? FX.Red : FX.Black, 0.1f, 0.6f, 2);
            }
            FX.FlashLight(pos, new Color(1f, 0.1f, 0.05f), 220000, 25f, 0.25f);
            BlackFlashAfter.Embers(pos);
            // the plain strike sound only plays when the full clip did not start at the windup
            if (Cfg.AlternativeSounds.Value || SoundBank.Get("black_flash_vfx") == null)
                SoundBank.PlayAt("black_flash", pos, 1f, 70);
            // strong shake for players near the strike
            FX.ShakeAt(pos, 14f, 40f, true);
            // ground tremor, only for people near the spot
            if (Runner.Instance != null && FX.DistToLocal(pos) < 25f)
                Runner.Instance.StartCoroutine(FlashQuake());

            // the player's own camera flash: brutal at ground zero, a hard kick nearby
            if (p == JJK.Local)
            {
                PostFx.Flash(Color.black, 1f, 0f, 0.06f, 0.08f, 0f, 0f, 0f, 0f, 1f, 1f);
                PostFx.Flash(FX.Red, 0.9f, 0.05f, 0.1f, 0.7f, 1f, 0.6f, -0.55f, 0f, 1f, 0.9f);
            }
        }

        /// <summary>
        /// Three shakes, at 0 s, 0.12 s and 0.32 s after the start, with the last one lighter.
        /// </summary>
        private static IEnumerator FlashQuake()
        {
            FX.Shake(ScreenShakeType.VeryStrong);
            yield return new WaitForSeconds(0.12f);
            FX.Shake(ScreenShakeType.VeryStrong);
            yield return new WaitForSeconds(0.2f);
            FX.Shake(ScreenShakeType.Big);
        }
    }

    /// <summary>
    /// Moves its object to Target plus Offset at an increasing speed, 6 + 18t units per second (24
    /// at t = 1 s), and destroys the object when it gets within 0.2 m, when the target is gone or
    /// after 3 s.
    /// </summary>
    public class Homing : MonoBehaviour
    {
        public Transform Target;
        public Vector3 Offset;
        private float t;
        private void Update()
        {
            t += Time.deltaTime;
            if (Target == null || t > 3f) { Object.Destroy(gameObject); return; }
            var dest = Target.position + Offset;
            transform.position = Vector3.MoveTowards(transform.position, dest, (6f + t * 18f) * Time.deltaTime);
            if ((transform.position - dest).magnitude < 0.2f) Object.Destroy(gameObject);
        }
    }

    /// <summary>
    /// Capture effect that grows over Duration: the black core swells, the loop sound rises in
    /// pitch and bolts from the player's hand arrive more often. It does not end itself;
    /// Visuals.CaptureEndVisual or destroying the enemy it is parented to removes it.
    /// </summary>
    public class CaptureVortex : MonoBehaviour
    {
        public PlayerControllerB Player;
        public EnemyAI Enemy;
        public float Duration = 5f;
        private float t;
        private float nextBolt;
        private GameObject core;
        private AudioSource loop;
        private void Start()
        {
            core = FX.Sphere(transform.position, 0.2f, FX.GlowInstance(FX.Black, 0f, 0.85f), transform);
            // The particles run one second longer than the capture so they do not cut out just
            // before it ends.
            FX.Particles(transform.position, FX.CurseViolet, 0, 4f, 0.12f, 0.8f, 70f, 2.2f, 0f, transform, Duration + 1f, true, 2f);
            FX.Particles(transform.position, FX.Black, 0, 3f, 0.16f, 0.9f, 40f, 2.6f, 0f, transform, Duration + 1f, true, 2f);
            FX.AddLight(gameObject, FX.Purple, 8000, 8f);
            loop = SoundBank.Loop("capture_loop", transform, 0.9f, 35);
        }
        private void Update()
        {
            t += Time.deltaTime;
            // Progress from 0 to 1 over Duration, held at 1 once the capture runs past it.
            float p = Mathf.Clamp01(t / Duration);
            core.transform.localScale = Vector3.one * Mathf.Lerp(0.2f, 2.2f, p);
            if (loop != null) loop.pitch = Mathf.Lerp(0.8f, 1.4f, p);
            if (Time.time > nextBolt && Player != null && Enemy != null)
            {
                // The bolt interval shrinks from 0.25 s to 0.06 s with progress. nextBolt starts
                // at 0, so the first bolt fires on the first frame.
                nextBolt = Time.time + Mathf.Lerp(0.25f, 0.06f, p);
                FX.Lightning(Visuals.Hand(Player), transform.position + Random.insideUnitSphere * 0.8f,
                    Random.value < 0.5f ? FX.Purple : FX.Black, 0.03f + 0.04f * p, 0.18f, 1);
            }
        }
    }

    /// <summary>
    /// Infinity's ripple where something was stopped: a ring on the barrier, radius metres from the
    /// centre toward dir. It rides along with the player while it widens and thins away, then is
    /// destroyed.
    /// </summary>
    public static class ForceField
    {
        /// <summary>
        /// The ring lasts 0.6 s, and its line width is 0.08 before scaling.
        /// </summary>
        const float Life = 0.6f, Width = 0.08f;

        public static GameObject Spawn(Vector3 center, Vector3 dir, float radius, Transform follow)
        {
            var go = new GameObject("JJK_ForceField");
            // Placed radius metres along dir from the centre and turned to face along dir, so the
            // ring lies across that direction.
            go.transform.position = center + dir.normalized * radius;
            go.transform.rotation = Quaternion.LookRotation(dir);
            // Parented after placing, keeping the world pose, so the ripple moves with the player.
            if (follow != null) go.transform.SetParent(follow, true);
            var ring = GlowFx.Ring(go.transform, 1f, Width, GlowFx.BeamMat(new Color(0.6f, 0.85f, 1f), 1.5f));
            var fader = go.AddComponent<Fader>();
            fader.Life = Life;
            fader.ScaleFrom = 0.2f;
            // The ring is built with unit radius, and the Fader widens it up to 45% of radius,
            // with a floor of 0.5. A radius of 3 gives 1.35, and a radius of 1 gives 0.5.
            fader.ScaleTo = Mathf.Max(0.5f, radius * 0.45f);
            fader.Line = ring;
            fader.LineWidth = Width;
            return go;
        }
    }
}
