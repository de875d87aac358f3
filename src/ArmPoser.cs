using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace JujutsuCompany
{
    /// <summary>
    /// Procedural arm poses for the shrine hand sign and the punch. Each arm is a three-bone chain
    /// (upper arm, lower arm, hand) solved toward a target with a pole vector, on whatever bones the
    /// skin's rig provides. Third-person arms are posed in the player's yaw frame; first-person arms
    /// are posed in camera space.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    public class ArmPoser : MonoBehaviour
    {
        private sealed class Arm
        {
            public Transform Upper;
            public Transform Lower;
            public Transform Hand;
            /// <summary>Finger and thumb directions as seen from the wrist, expressed in the hand bone's frame. Only valid when HasFrame is set.</summary>
            public Vector3 FingersLocal;
            public Vector3 ThumbLocal;
            public bool HasFrame;
        }

        private sealed class Rig
        {
            public Arm L, R;
            public bool FirstPerson;
        }

        private enum Kind { None, ShrineSign, Punch }

        private struct Pose
        {
            public Kind Kind;
            public float Join;      // how far the hands come together
            public float Extend;    // 0 at the chest, 1 fully outstretched
            public float Tremble;   // strain while holding
        }

        private PlayerControllerB p;
        private Rig third, first;
        private bool searched;

        private Kind kind = Kind.None;
        private float t0, hold, hitAt = -1f;
        private Vector3? punchDir;
        private GameObject fistFlame;

        /// <summary>
        /// Returns null for a null player; otherwise reuses the player's poser or adds one, so each
        /// player has at most one.
        /// </summary>
        public static ArmPoser For(PlayerControllerB p)
        {
            if (p == null) return null;
            return p.GetComponent<ArmPoser>() ?? p.gameObject.AddComponent<ArmPoser>();
        }

        public static void ShrineSign(PlayerControllerB p, float holdTime = 1.3f)
        {
            var a = For(p);
            if (a == null) return;
            a.Begin(Kind.ShrineSign, holdTime);
        }

        public static void PunchWindup(PlayerControllerB p, float windup, Vector3? towards)
        {
            var a = For(p);
            if (a == null) return;
            a.Begin(Kind.Punch, windup);
            a.punchDir = towards;
            a.LightFist();
        }

        public static void PunchHit(PlayerControllerB p, Vector3? at)
        {
            var a = For(p);
            if (a == null) return;
            if (a.kind != Kind.Punch)
            {
                // Hit without a visible windup, and so without its aim: an earlier punch's
                // direction is dropped.
                a.Begin(Kind.Punch, 0f);
                a.t0 -= 0.20f;
                a.punchDir = null;
            }
            // Unnormalised offset from the player to the hit point; Apply clamps its height and
            // normalises it.
            if (at.HasValue) a.punchDir = at.Value - a.p.transform.position;
            a.hitAt = Time.time;
            a.DouseFist();
        }

        private void Begin(Kind k, float h)
        {
            // Set here as well as in Find, because the static entry points can run before the
            // first LateUpdate.
            this.p = GetComponent<PlayerControllerB>();
            this.kind = k;
            this.t0 = Time.time;
            this.hold = Mathf.Max(0f, h);
            this.hitAt = -1f;
            // Only a punch keeps a flame, so starting a shrine sign puts out a fist lit by an
            // earlier windup.
            if (k != Kind.Punch) DouseFist();
        }

        private void LightFist()
        {
            // Puts out any earlier flame first, so repeated windups never stack flames on one
            // hand.
            DouseFist();
            if (p == null) return;

            bool fpShown = p == JJK.Local && !FirstPersonHidden();
            Find();
            // The flame goes on the arm this client sees: the owner's first-person arms while they
            // are shown, otherwise the third-person right arm.
            var arm = fpShown ? first?.R : third?.R;
            if (arm == null) return;

            var go = new GameObject("JJK_FistFlame");
            var f = go.AddComponent<Follow>();
            f.Target = arm.Hand;
            f.Offset = Vector3.zero;
            go.transform.position = arm.Hand.position;
            CursedFlame.Aura(go.transform, Vector3.one * (fpShown ? 0.07f : 0.09f), classic: true);
            FX.AddLight(go, CursedAura.Blue, 1400f, 2.5f);
            fistFlame = go;
        }

        private void DouseFist()
        {
            if (fistFlame != null) CursedAura.Release(fistFlame, 0.25f);
            fistFlame = null;
        }

        private bool FirstPersonHidden()
        {
            return p.thisPlayerModelArms == null || !p.thisPlayerModelArms.enabled;
        }

        private void Find()
        {
            // The flag is set before searching, so a rig not found on the first pass is not looked
            // up again.
            if (searched) return;
            searched = true;
            p = GetComponent<PlayerControllerB>();
            third = FindRig(p.thisPlayerModel, false);
            // Only the local player's first-person arms are searched.
            if (p == JJK.Local) first = FindRig(p.thisPlayerModelArms, true);
            if (third == null || (p == JJK.Local && first == null))
            {
                Plugin.Log.LogWarning("Arm animation: third-person arms " + (third != null ? "found" : "missing") +
                    ", first-person arms " + (first != null ? "found" : "missing") + ".");
                if (Cfg.DebugLogging.Value)
                    foreach (var s in new[] { p.thisPlayerModel, p.thisPlayerModelArms })
                        if (s != null)
                            Plugin.Log.LogInfo(s.name + " bones: " + string.Join(", ", Array.ConvertAll(s.bones, b => b != null ? b.name : "null")));
            }
        }

        private static Rig FindRig(SkinnedMeshRenderer smr, bool fp)
        {
            if (smr == null) return null;
            var bones = new List<Transform>(smr.bones);
            // Adds every transform under the root bone, so bones the renderer lists nowhere are
            // still found; duplicates are harmless because each slot keeps its first match.
            if (smr.rootBone != null) bones.AddRange(smr.rootBone.GetComponentsInChildren<Transform>(true));
            var r = new Rig { FirstPerson = fp, L = FindArm(bones, "l"), R = FindArm(bones, "r") };
            // A rig with only one side is kept; Apply estimates the missing shoulder from the
            // other.
            return r.L == null && r.R == null ? null : r;
        }

        /// <summary>
        /// Three-bone chain (upper-arm, lower-arm, hand) for the given side, found anywhere the renderer
        /// references, matched by side suffix and bone name.
        /// </summary>
        private static Arm FindArm(List<Transform> bones, string side)
        {
            Transform up = null, lo = null, hand = null;
            foreach (var b in bones)
            {
                if (b == null) continue;
                string n = b.name.ToLowerInvariant();
                // Lower-cased side match: for "l" it accepts names such as "upper_arm.l", "arm_l",
                // "hand.l_end" or "forearm.l.001".
                if (!(n.Contains("." + side + "_") || n.EndsWith("." + side) || n.EndsWith("_" + side) || n.Contains("." + side + ".")))
                    continue;
                // The first match in list order fills each slot, and "continue" keeps one bone
                // from filling two slots.
                if (up == null && n.Contains("arm") && n.Contains("upper")) { up = b; continue; }
                if (lo == null && n.Contains("arm") && (n.Contains("lower") || n.Contains("fore"))) { lo = b; continue; }
                if (hand == null && n.StartsWith("hand")) hand = b;
            }
            // The chain is only usable when each bone is a child of the previous one.
            if (up == null || lo == null || hand == null || !lo.IsChildOf(up) || !hand.IsChildOf(lo)) return null;
            var a = new Arm { Upper = up, Lower = lo, Hand = hand };

            // Read the delivered pose's hand frame before this script has changed anything. Prefer
            // boned fingertips; fall back to the positions of palm-like direct children.
            var avg = Vector3.zero;
            int count = 0;
            Vector3? thumb = null;
            // Only direct children of the hand are read.
            foreach (Transform c in hand)
            {
                string n = c.name.ToLowerInvariant();
                if (n.Contains("thumb"))
                {
                    thumb = c.localPosition;
                }
                else if (n.Contains("finger") || n.Contains("palm") || n.Contains("index") || n.Contains("middle") || n.Contains("ring") || n.Contains("pinky"))
                {
                    Vector3 dir;
                    if (c.childCount > 0)
                        dir = hand.InverseTransformPoint(c.GetChild(0).position);
                    else
                        dir = c.localPosition;
                    avg += dir;
                    count++;
                }
            }
            // The frame needs both fingers and thumb, and they must not be parallel, or the
            // LookRotation in Solve would be undefined.
            if (count > 0 && thumb.HasValue)
            {
                Vector3 across = Vector3.Cross(avg, thumb.Value);
                if (across.sqrMagnitude > 1e-8f)
                {
                    // The summed finger directions are averaged, then normalised.
                    a.FingersLocal = (avg / count).normalized;
                    a.ThumbLocal = thumb.Value.normalized;
                    a.HasFrame = true;
                }
            }
            // An arm without a frame is still returned; Solve then moves the arm but never sets
            // the hand rotation.
            return a;
        }

        /// <summary>
        /// Runs after animation has been applied each frame, and the high execution order puts it
        /// after other LateUpdates, so every frame blends from the freshly animated pose.
        /// </summary>
        private void LateUpdate()
        {
            if (kind == Kind.None || p == null) return;
            float t = Time.time - t0;
            Pose pose; float w;

            if (kind == Kind.ShrineSign)
            {
                const float form = 0.28f;
                float end = form + hold;
                const float release = 0.35f;
                // With the default 1.3 s hold: hands meet by 0.28 s, hold until 1.58 s, fade out
                // and stop at 1.93 s. SmoothStep clamps, so join stays at 1 after forming.
                if (t > end + release) { kind = Kind.None; return; }
                float join = Mathf.SmoothStep(0f, 1f, t / form);
                // Weight reaches full at 0.196 s (70% of the form time), before the palms have
                // fully met.
                w = t < form ? Mathf.SmoothStep(0f, 1f, t / (form * 0.7f)) : t < end ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (t - end) / release);
                pose = new Pose { Kind = Kind.ShrineSign, Join = join, Tremble = (t > form && t < end) ? 1f : 0f };
            }
            else
            {
                if (hitAt < 0f && t > hold + 0.6f) hitAt = Time.time; // no hit reported: release after 0.6s
                float ht = hitAt < 0f ? -1f : Time.time - hitAt;
                // The weight reaches zero at 0.07 + 0.20 + 0.35 = 0.62 s after the hit, so the
                // pose ends just as it has faded out.
                if (ht > 0.62f) { kind = Kind.None; DouseFist(); return; }
                const float jab = 0.07f, holdOut = 0.20f;
                float ext = ht < 0f ? 0f : Mathf.Clamp01(ht / jab);
                // Hand-written smoothstep: the fist is fully out 70 ms after the hit; at 35 ms the
                // extension is 0.5.
                ext = ext * ext * (3f - 2f * ext);
                w = ht < 0f ? Mathf.SmoothStep(0f, 1f, t / 0.30f) : (ht < jab + holdOut ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (ht - jab - holdOut) / 0.35f));
                pose = new Pose { Kind = Kind.Punch, Extend = ext, Tremble = ht < 0f ? 1f : 0f };
            }

            Find();
            if (third != null) Apply(third, pose, w, false);
            // First-person arms are posed only for the local player and only while they are shown.
            if (first != null && p == JJK.Local && !FirstPersonHidden()) Apply(first, pose, w, true);
        }

        /// <summary>
        /// Drives one rig's arms toward the pose. <paramref name="w"/> blends from the delivered animation
        /// to the target pose, so nothing snaps.
        /// </summary>
        private void Apply(Rig rig, Pose pose, float w, bool fp)
        {
            // Negligible weight leaves the animated pose untouched.
            if (w <= 0.001f) return;

            // Without a gameplay camera a first-person pose falls back to the player's transform.
            Transform cam = fp && p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            Vector3 fwd = cam.forward, right = cam.right, up = fp ? cam.up : Vector3.up;
            if (!fp)
            {
                // Third-person poses use yaw only, so looking up or down does not tilt the body's
                // arms; looking straight up or down falls back to the player's forward.
                fwd.y = 0f;
                fwd = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : p.transform.forward;
                right = Vector3.Cross(up, fwd);
            }

            // Shoulders: the rig's upper-arm bones; a missing side is estimated from the other.
            Vector3 sl = rig.L != null ? rig.L.Upper.position : (rig.R != null ? rig.R.Upper.position - right * 0.36f : cam.position);
            // A shoulder width of 0.36 m is assumed for a missing side.
            Vector3 sr = rig.R != null ? rig.R.Upper.position : sl + right * 0.36f;
            Vector3 chest = (sl + sr) * 0.5f;
            Vector3 eye = cam.position;
            float strain = pose.Tremble * 0.006f;
            // Three Perlin channels with different rates and seeds, giving roughly ±6 mm per axis
            // at full tremble.
            Vector3 tremble = strain > 0f
                ? new Vector3(Mathf.PerlinNoise(Time.time * 31f, 1f) - 0.5f, Mathf.PerlinNoise(Time.time * 29f, 7f) - 0.5f, Mathf.PerlinNoise(Time.time * 37f, 3f) - 0.5f) * strain * 2f
                : Vector3.zero;

            if (pose.Kind == Kind.ShrineSign)
            {
                Vector3 mid = fp ? eye + fwd * 0.36f - up * 0.20f : chest + fwd * 0.34f + up * 0.06f;
                // Each hand sits this far either side of the middle, so the hands close from about
                // 40 cm apart to about 5.6 cm.
                float gap = Mathf.Lerp(0.20f, 0.028f, pose.Join);
                // Palms meet and point away from the face; fingertips aim slightly up-and-forward.
                if (rig.L != null) Solve(rig.L, mid - right * gap + tremble, rig.L.Upper.position - up * 0.4f - right * 0.45f - fwd * 0.10f,
                    up * 0.85f + fwd * 0.15f, -fwd + right * 0.3f, w);
                // Tremble is added on the left and subtracted on the right, so the hands shake
                // against each other.
                if (rig.R != null) Solve(rig.R, mid + right * gap - tremble, rig.R.Upper.position - up * 0.4f + right * 0.45f - fwd * 0.10f,
                    up * 0.85f + fwd * 0.15f, -fwd - right * 0.3f, w);
            }
            else
            {
                Vector3 dir = fwd;
                // The strike direction only steers third-person arms; first-person punches follow
                // the camera.
                if (punchDir.HasValue && !fp)
                {
                    Vector3 d = punchDir.Value;
                    // Height is clamped before normalising so a point far above or below cannot
                    // point the arm straight up or down; a near-zero offset keeps the facing
                    // direction.
                    d.y = Mathf.Clamp(d.y, -1.5f, 1.5f);
                    if (d.sqrMagnitude > 0.01f) dir = Vector3.Slerp(fwd, d.normalized, 0.7f);
                }

                // Punching arm: drawn back by the shoulder, snapping forward along the strike line.
                Vector3 draw = fp ? eye + fwd * 0.1f + right * 0.27f - up * 0.33f : sr - fwd * 0.14f + right * 0.1f - up * 0.08f;
                Vector3 fist = fp ? eye + fwd * 0.62f + right * 0.08f - up * 0.13f : sr + dir * 0.72f - right * 0.05f;
                Vector3 target = Vector3.Lerp(draw, fist, pose.Extend) + tremble;
                // The elbow swings from back-and-down during the windup to straight down at full
                // extension.
                Vector3 pole = Vector3.Lerp(sr - fwd * 0.5f - up * 0.25f + right * 0.25f, sr - up * 0.6f + right * 0.2f, pose.Extend);
                if (rig.R != null) Solve(rig.R, target, pole,
                    Vector3.Lerp(fwd * 0.3f + up * 0.7f, dir, pose.Extend), up, w);

                // Guard arm stays raised in front of the body, easing off as the strike extends.
                Vector3 guard = fp ? eye + fwd * 0.32f - right * 0.17f - up * 0.24f : sl + fwd * 0.30f + right * 0.12f + up * 0.02f;
                // Guard weight drops to 60% at full extension.
                if (rig.L != null) Solve(rig.L, guard, sl - up * 0.5f - right * 0.3f,
                    up * 0.8f + fwd * 0.2f, right, w * (1f - 0.4f * pose.Extend));
            }
        }

        /// <summary>
        /// Two-bone solve: moves the lower arm and hand (children keep their own bones) to the target,
        /// bending the elbow toward the pole, then rolls the hand to match the requested orientation.
        /// </summary>
        private static void Solve(Arm arm, Vector3 target, Vector3 pole, Vector3 fingersDir, Vector3 thumbDir, float w)
        {
            // The hand's animated rotation is saved before the parents move, because rotating them
            // carries the hand along.
            Transform up = arm.Upper, lo = arm.Lower, hand = arm.Hand;
            var handRot = hand.rotation;

            Vector3 s = up.position, e = lo.position, h = hand.position;
            float l0 = (e - s).magnitude, l1 = (h - e).magnitude;
            // Zero-length bones give no usable chain, so the arm is left alone.
            if (l0 < 1e-4f || l1 < 1e-4f) return;

            // The target is blended in position by the weight: at w = 0.5 the hand heads halfway
            // from where the animation put it.
            Vector3 to = Vector3.Lerp(h, target, w) - s;
            // The clamp keeps the distance strictly inside the reachable range so the acos below
            // is defined. With bones of 0.30 and 0.25 m the range is 0.051 to 0.549 m.
            float len = Mathf.Clamp(to.magnitude, Mathf.Abs(l0 - l1) + 1e-3f, l0 + l1 - 1e-3f);
            Vector3 aim = to.sqrMagnitude > 1e-8f ? to.normalized : (h - s).normalized;

            Vector3 bend = pole - s;
            // The pole is projected off the aim axis; if it lies on that axis the current elbow
            // bend is used, and if that is straight too the solve is skipped.
            bend -= Vector3.Dot(bend, aim) * aim;
            if (bend.sqrMagnitude < 1e-6f) bend = (e - s) - Vector3.Dot(e - s, aim) * aim;
            if (bend.sqrMagnitude < 1e-8f) return;
            bend.Normalize();

            // Law of cosines for the shoulder angle: with both bones 0.3 m and a distance of 0.3
            // m, cos = 0.5, so 60°.
            float bendAngle = Mathf.Acos(Mathf.Clamp((l0 * l0 + len * len - l1 * l1) / (2f * l0 * len), -1f, 1f));
            Vector3 newE = s + (aim * Mathf.Cos(bendAngle) + bend * Mathf.Sin(bendAngle)) * l0;
            up.rotation = Quaternion.FromToRotation(e - s, newE - s) * up.rotation;

            // Re-read because rotating the upper arm moved its children.
            e = lo.position; h = hand.position;
            // The hand lands on the clamped point, short of an out-of-reach target.
            Vector3 newH = s + aim * len;
            lo.rotation = Quaternion.FromToRotation(h - e, newH - e) * lo.rotation;

            // Hand roll: rotate so this rig's recorded finger/thumb directions (in the hand's own frame)
            // map onto the requested finger and thumb directions.
            if (arm.HasFrame && fingersDir.sqrMagnitude > 1e-6f && thumbDir.sqrMagnitude > 1e-6f)
            {
                // dst * Inverse(src) maps the recorded finger direction onto fingersDir and the
                // thumb toward thumbDir; LookRotation squares up a thumb that is not
                // perpendicular.
                Quaternion src = Quaternion.LookRotation(arm.FingersLocal, arm.ThumbLocal);
                Quaternion dst = Quaternion.LookRotation(fingersDir.normalized, thumbDir.normalized);
                // Blend from the animated orientation toward the target, faded by the pose weight.
                hand.rotation = Quaternion.Slerp(handRot, dst * Quaternion.Inverse(src), w);
            }
        }

        /// <summary>
        /// The flame is a separate object following the hand, so it is released here rather than
        /// being left behind.
        /// </summary>
        private void OnDestroy() { DouseFist(); }
    }
}
