using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;

namespace JujutsuCompany;

/// <summary>
/// Drives a puppet body through its phases: spawn clip, standing hold, slump into a heap, stare,
/// and wake back up.
/// </summary>
public class PuppetPoser : MonoBehaviour
{
    /// Full-body pose clip driven onto the Suit rig through a temporary Animator.
    public AnimationClip Clip;
    /// Where to build the temporary Animator: the Suit ROOT, NOT the skinned mesh.
    public GameObject Rig;
    public Avatar Avatar;
    public Transform Head;
    public Transform Facing;
    /// The body's own skinned mesh (Rig_Medium); its bones take copied and blended poses.
    public SkinnedMeshRenderer Body;
    /// The living body the wake blends into.
    private SkinnedMeshRenderer live;
    private EyeGlow eyes;

    public bool IsWaking => phase == Phase.Waking;

    private bool ikReady;

    /// Two-bone IK chains for the arms and legs, solved after each sampled pose.
    private readonly List<Chain> ik = new List<Chain>();

    /// Two-bone analytic IK: [A] thigh/upper-arm ... [C] foot/hand, pulled toward
    /// the auto-moving target, bent toward the knee/elbow hint. Rotations are
    /// world-delta, so the bones' own axis orientation cancels out.
    private struct Chain { public Transform A, B, C, Target, Hint; }

    /// Hunt for the named bones under the rig and register whichever exist.
    /// Called lazily from SolveIK.
    private void FindChains()
    {
        // Set before the search so a failed lookup is not repeated every frame.
        ikReady = true;
        if (Rig == null) return;
        var r = Rig.transform;
        void TryAddChain(string a, string b, string c, string target, string hint)
        {
            var A = r.Find(a); var B = r.Find(b); var C = r.Find(c);
            var T = r.Find(target);
            // A chain is registered only when A, B, C and the target all exist; the hint is
            // optional.
            if (A != null && B != null && C != null && T != null)
                ik.Add(new Chain { A = A, B = B, C = C, Target = T, Hint = r.Find(hint) });
        }
        foreach (var side in new[] { "L", "R" })
        {
            var sideName = side == "L" ? "Left" : "Right";
            TryAddChain($"spine/thigh.{side}", $"spine/thigh.{side}/shin.{side}", $"spine/thigh.{side}/shin.{side}/foot.{side}",
                 $"Rig 1/{sideName}Leg/{sideName}Leg_target", $"Rig 1/{sideName}Leg/{sideName}Leg_hint");
            var root = $"spine/spine.001/spine.002/spine.003/shoulder.{side}";
            TryAddChain($"{root}/arm.{side}_upper", $"{root}/arm.{side}_upper/arm.{side}_lower",
                 $"{root}/arm.{side}_upper/arm.{side}_lower/hand.{side}",
                 $"Rig 1/{sideName}Arm/{sideName}Arm_target", $"Rig 1/{sideName}Arm/{sideName}Arm_hint");
        }
        if (ik.Count == 0) Plugin.Log.LogWarning("Puppet IK chains not found; limbs will not bend during the spawn animation.");
    }

    private void SolveIK()
    {
        if (!ikReady) FindChains();
        foreach (var ch in ik) TwoBone(ch);
    }

    private static void TwoBone(Chain ch)
    {
        var a = ch.A.position; var b = ch.B.position; var c = ch.C.position;
        var t = ch.Target.position;
        float l1 = (b - a).magnitude, l2 = (c - b).magnitude;
        // Zero-length bones would divide by zero in the cosine terms below.
        if (l1 < 1e-4f || l2 < 1e-4f) return;
        // Reach is clamped just short of full extension so the acos inputs stay in range and the
        // limb never locks straight. The floor keeps the tA division finite.
        float len = Mathf.Clamp((t - a).magnitude, 0.001f, l1 + l2 - 0.001f);

        float curA = Mathf.Acos(Mathf.Clamp(Vector3.Dot((c - a).normalized, (b - a).normalized), -1f, 1f));
        float curB = Mathf.Acos(Mathf.Clamp(Vector3.Dot((a - b).normalized, (c - b).normalized), -1f, 1f));

        // By the law of cosines, l1 = l2 = 0.5 and len = 0.8 give tA = acos(0.8) ≈ 36.9° and tB =
        // acos(-0.28) ≈ 106.3°.
        float tA = Mathf.Acos(Mathf.Clamp((l2 * l2 - l1 * l1 - len * len) / (-2f * l1 * len), -1f, 1f));
        float tB = Mathf.Acos(Mathf.Clamp((len * len - l1 * l1 - l2 * l2) / (-2f * l1 * l2), -1f, 1f));

        // Bend axis from the hint; keep A->B->C folding about it.
        var hintDir = ch.Hint != null ? (ch.Hint.position - a) : (b - a);
        var axis = Vector3.Cross(c - a, hintDir);
        // If the hint lies on the A-to-C line, the axis falls back to the limb's own bend plane. A
        // fully straight limb with no hint is skipped.
        if (axis.sqrMagnitude < 1e-8f) axis = Vector3.Cross(c - a, b - a);
        if (axis.sqrMagnitude < 1e-8f) return;
        axis.Normalize();

        // Aim A at the target too (the limb's own lift/forward reach toward it).
        var cur = Vector3.Cross(c - a, t - a);

        var rotA = ch.A.rotation; var rotB = ch.B.rotation;
        // The world axis is taken into each bone's frame, so post-multiplying localRotation turns
        // the bone about the world axis. rotB is read before A turns, which still holds because
        // A's turn is about that same axis and leaves it unchanged in B's frame.
        var dA = Quaternion.AngleAxis((tA - curA) * Mathf.Rad2Deg, Quaternion.Inverse(rotA) * axis);
        var dB = Quaternion.AngleAxis((tB - curB) * Mathf.Rad2Deg, Quaternion.Inverse(rotB) * axis);
        ch.A.localRotation = ch.A.localRotation * dA;
        ch.B.localRotation = ch.B.localRotation * dB;

        // This swing pass runs after the bend and reads C's new position, rotating A so the end
        // effector points at the target.
        if (cur.sqrMagnitude > 1e-8f)
        {
            var end = ch.C.position;
            var axis2 = Vector3.Cross(end - a, t - a);
            float ang = Vector3.Angle(end - a, t - a);
            if (axis2.sqrMagnitude > 1e-8f)
                ch.A.rotation = Quaternion.AngleAxis(ang, axis2.normalized) * ch.A.rotation;
        }
    }

    private enum Phase { Idle, Spawning, Standing, Slumping, Staring, Waking }
    private Phase phase;
    private float timer, slumpT;
    private float wakeTime = WakeHandoff.WakeTime;
    private readonly List<Transform> bones = new List<Transform>();
    private readonly List<Quaternion> from = new List<Quaternion>();
    private readonly List<Quaternion> to = new List<Quaternion>();

    // The pose is sampled from the clip through an Animator fed by a manually
    // evaluated Playable graph.
    private Animator animator;
    private PlayableGraph graph;
    private UnityEngine.Animations.AnimationClipPlayable clipPlayable;
    private bool graphLive;

    private bool OpenGraph()
    {
        if (Clip == null || Rig == null) return false;
        try
        {
            // A graph still live from an earlier phase is closed before a new one is built.
            CloseGraph();
            animator = Rig.GetComponent<Animator>() ?? Rig.AddComponent<Animator>();
            animator.avatar = Avatar;
            animator.runtimeAnimatorController = null;
            animator.applyRootMotion = false;   // root motion onto the mesh double-moves
            animator.fireEvents = false;
            // Culling is off so the pose is still sampled when the body is off screen.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // These two settings keep the last sampled pose on the bones when CloseGraph disables
            // the Animator, instead of resetting them.
            animator.writeDefaultValuesOnDisable = false;
            animator.keepAnimatorStateOnDisable = true;
            animator.enabled = true;
            animator.Rebind();
            graph = PlayableGraph.Create("JJK_PuppetPose");
            // The graph only moves on Evaluate; PoseAt sets the clip time and evaluates with zero
            // delta.
            graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            var output = UnityEngine.Animations.AnimationPlayableOutput.Create(graph, "pose", animator);
            clipPlayable = UnityEngine.Animations.AnimationClipPlayable.Create(graph, Clip);
            // The clip's foot IK is off; SolveIK bends the limbs after sampling instead.
            clipPlayable.SetApplyFootIK(false);
            output.SetSourcePlayable(clipPlayable);
            graphLive = true;
            return true;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Puppet animation unavailable: " + e.Message);
            // This tears down a half-built graph and disables the Animator after a partial
            // failure.
            CloseGraph();
            return false;
        }
    }

    private void PoseAt(float time)
    {
        if (!graphLive) return;
        clipPlayable.SetTime(Mathf.Clamp(time, 0f, Clip.length));
        graph.Evaluate(0f);
        // IK must run after Evaluate, because Evaluate overwrites the bones.
        SolveIK();
    }

    private void CloseGraph()
    {
        // Validity, not graphLive, so a graph whose setup threw after Create is released too.
        if (graph.IsValid())
        {
            try { graph.Destroy(); } catch { }
        }
        graphLive = false;
        if (animator != null) animator.enabled = false;
    }

    private void OnDestroy() => CloseGraph();

    /// Set the eyes' glow from dim (`k`=0) to full (`k`=1).
    private void SetEyeGlow(float k)
    {
        if (eyes == null) eyes = GetComponentInChildren<EyeGlow>(true);
        if (eyes != null) eyes.SetLevel(k);
    }

    public void PlaySpawn()
    {
        SetEyeGlow(1f);
        // Without a clip or rig, the body stands for 0.8 s and then slumps.
        if (!OpenGraph()) { StandThenSlump(0.8f); return; }
        PoseAt(0f);
        phase = Phase.Spawning; timer = 0f;
    }

    /// Take the pilot's current pose, hold it, then slump.
    public void ReleaseFrom(SkinnedMeshRenderer pilotModel, float hold)
    {
        if (!CopyPose(pilotModel)) { StandThenSlump(hold); return; }
        SetEyeGlow(1f);
        phase = Phase.Standing; timer = hold;
    }

    /// Copy `from`'s current bone pose onto this puppet's (teleport).
    public bool CopyPose(SkinnedMeshRenderer from)
    {
        if (from == null || Body == null) return false;
        var src = from.bones; var dst = Body.bones;
        // Both bone lists must match in length, since bones are paired by index. Null entries are
        // skipped.
        if (src == null || dst == null || src.Length != dst.Length) return false;
        // The graph is closed first so the Animator cannot overwrite the copied pose.
        CloseGraph();
        for (int i = 0; i < src.Length; i++)
        {
            if (src[i] == null || dst[i] == null) continue;
            dst[i].localRotation = src[i].localRotation;
            dst[i].localPosition = src[i].localPosition;
        }
        return true;
    }

    /// Hold the current pose, then slump.
    public void SlumpFromHere(float hold)
    {
        CloseGraph();
        SetEyeGlow(1f);
        phase = Phase.Standing; timer = hold;
    }

    public void StandThenSlump(float hold)
    {
        SetEyeGlow(1f);
        if (OpenGraph())
        {
            // The body jumps to the clip's last frame and keeps that pose after the graph closes.
            PoseAt(Clip.length);
            CloseGraph();
        }
        phase = Phase.Standing; timer = hold;
    }

    /// Animate back to life. `into` is the pilot's body: near the end of the rise
    /// the puppet's bones blend into its live pose.
    public bool WakeUp(float time, SkinnedMeshRenderer into = null)
    {
        live = into;
        // The floor keeps the per-frame division in LateUpdate finite.
        wakeTime = Mathf.Max(0.1f, time);
        // A staring body never built a slump, so it just relights its eyes and reports failure.
        if (phase == Phase.Staring)
        {
            SetEyeGlow(1f); phase = Phase.Idle;
            return false;            // nothing staged yet; nothing to hand off
        }
        if (OpenGraph())
        {
            PoseAt(Clip.length);      // fallen pose
            CloseGraph();
            BuildSlump();
        }
        else if (bones.Count == 0)
        {
            return false;
        }
        if (bones.Count == 0) return false;
        // This starts in the fully slumped pose; slumpT then runs from 1 down to 0.
        Apply(1f);                    // start where it is lying
        SetEyeGlow(0f);
        slumpT = 1f;
        phase = Phase.Waking;
        return true;
    }

    public void Stare(Transform target)
    {
        if (OpenGraph()) { PoseAt(Clip.length); CloseGraph(); }
        var to = target.position - transform.position; to.y = 0f;
        // Only yaw turns the body. Targets within 0.1 m horizontally leave it as it is.
        if (to.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(to.normalized, Vector3.up);
        if (Head != null && Facing != null)
        {
            var want = (target.position + Vector3.up * 1.6f) - Head.position;
            var cur = Facing.forward;
            float pitch = Vector3.SignedAngle(new Vector3(cur.x, 0, cur.z), want, Facing.right);
            // The head turn is measured about Facing.right and clamped to ±40°.
            Head.rotation = Quaternion.AngleAxis(Mathf.Clamp(pitch, -40f, 40f), Facing.right) * Head.rotation;
        }
        SetEyeGlow(1f);
        phase = Phase.Staring;
    }

    /// How long the collapse into a heap takes.
    public float SlumpTime = 1.4f;

    void LateUpdate()
    {
        if (phase == Phase.Staring) { SetEyeGlow(1f); return; }
        if (phase == Phase.Spawning)
        {
            timer += Time.deltaTime;
            PoseAt(timer);
            // After the clip ends, the body holds the pose for 0.5 s before slumping.
            if (timer >= Clip.length) { CloseGraph(); phase = Phase.Standing; timer = 0.5f; }
            return;
        }
        if (phase == Phase.Standing)
        {
            timer -= Time.deltaTime;
            // BuildSlump captures the pose held at this moment as the slump's starting point.
            if (timer <= 0f) { BuildSlump(); slumpT = 0f; phase = Phase.Slumping; }
            return;
        }
        if (phase == Phase.Waking)
        {
            // slumpT falls from 1 to 0 over wakeTime seconds.
            slumpT -= Time.deltaTime / wakeTime;
            float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(slumpT));
            Apply(k);
            // The eyes light up as the body rises.
            SetEyeGlow(1f - k);
            // Last stretch: this body's own bones become the living one's, so the
            // puppet resolves into the pilot's body, pose and all, right where it lay.
            float bk = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((0.40f - slumpT) / 0.40f));
            // bk stays 0 until slumpT drops below 0.4 and reaches 1 at 0. For example, with
            // wakeTime 0.9 the blend covers the last 0.36 s, and at slumpT 0.2 it is 0.5.
            if (bk > 0f && live != null && Body != null) BlendTowards(live, bk);
            if (slumpT <= 0f) phase = Phase.Idle;
            return;
        }
        if (phase == Phase.Slumping)
        {
            // The floor keeps a zero SlumpTime from dividing by zero.
            slumpT += Time.deltaTime / Mathf.Max(0.01f, SlumpTime);
            float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(slumpT));
            Apply(k);
            SetEyeGlow(1f - k);
            if (slumpT >= 1f) phase = Phase.Idle;
        }
    }

    /// Slerp the puppet's bones toward the pilot's live pose (same Rig_Medium
    /// topology on both bodies, so the bone lists line up one-to-one).
    private void BlendTowards(SkinnedMeshRenderer src, float k)
    {
        var s = src.bones; var d = Body.bones;
        if (s == null || d == null || s.Length != d.Length) return;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == null || d[i] == null) continue;
            // Each frame blends from the current pose, so repeated calls compound toward the live
            // pose.
            d[i].localRotation = Quaternion.Slerp(d[i].localRotation, s[i].localRotation, k);
            d[i].localPosition = Vector3.Lerp(d[i].localPosition, s[i].localPosition, k);
        }
    }

    private void Apply(float k)
    {
        for (int i = 0; i < bones.Count; i++)
            if (bones[i] != null) bones[i].localRotation = Quaternion.Slerp(from[i], to[i], k);
    }

    /// <summary>
    /// This matches by substring, so any bone whose name contains one of these words counts.
    /// </summary>
    private static bool IsLeg(Transform t) => t.name.ToLowerInvariant() is var n
        && (n.Contains("thigh") || n.Contains("leg") || n.Contains("shin") || n.Contains("foot") || n.Contains("calf"));
    private static bool IsArm(Transform t) => t.name.ToLowerInvariant() is var n
        && (n.Contains("arm") || n.Contains("shoulder") || n.Contains("clavicle") || n.Contains("hand"));

    /// Build the forward fold: spine segments fold forward and the arms hang limp.
    /// Walks the chain upward from the head bone itself.
    private void BuildSlump()
    {
        bones.Clear(); from.Clear(); to.Clear();
        if (Head == null || Facing == null) return;
        // Spine-only: from the head upward until the legs start (at most six levels).
        var spine = new List<Transform>();
        // The walk stops at Facing, at the first bone with a leg child, or after six bones.
        for (var n = Head; n != null && n != Facing && spine.Count < 6; n = n.parent)
        {
            bool hasLeg = false;
            foreach (Transform c in n) if (IsLeg(c)) { hasLeg = true; break; }
            if (hasLeg) break;
            spine.Add(n);
        }
        if (spine.Count == 0) return;
        spine.Reverse();   // pelvis ... head
        // Arms: anything under the fold chain that is an arm bone, limped below.
        var arms = new List<Transform>();
        foreach (var p in spine)
            foreach (Transform c in p)
                if (!spine.Contains(c) && IsArm(c)) arms.Add(c);
        // Arm bones and their arm children, up to three levels down, are blended too.
        var allList = new List<Transform>(spine);
        void add(Transform t, int depth)
        {
            // Depths 0 to 3 take up to four levels per arm root.
            if (depth > 3) return;
            allList.Add(t);
            foreach (Transform c in t) if (IsArm(c)) add(c, depth + 1);
        }
        foreach (var a in arms) add(a, 0);

        // The rest rotations are recorded before any bone is bent.
        foreach (var t in allList) { bones.Add(t); from.Add(t.localRotation); }

        // Fold the spine forward about the body's right axis, leaning more toward the head.
        var axis = Facing.right;
        var leans = new[] { 10f, 12f, 15f, 18f, 22f, 25f };
        for (int i = 0; i < spine.Count; i++)
        {
            // The leans are aligned to the head end, so the head always gets 25. Three spine bones
            // get 18, 22 and 25.
            float angle = leans[Mathf.Clamp(i + (leans.Length - spine.Count), 0, leans.Length - 1)];
            // Parents are bent before children in world space, so each lean adds to everything
            // above it.
            spine[i].rotation = Quaternion.AngleAxis(angle, axis) * spine[i].rotation;
        }
        // Arms hang: the first two bones below any shoulder/clavicle point straight down.
        foreach (var a in arms)
        {
            var limb = a; int hops = 0, limped = 0; Transform child;
            while (hops < 4 && limb != null && limped < 2)
            {
                child = null;
                // Only the first child is followed down the limb.
                foreach (Transform c in limb) { child = c; break; }
                if (child == null) break;
                var nm = limb.name.ToLowerInvariant();
                // Shoulder and clavicle bones are passed over without counting. Two limped bones
                // or four hops end the walk.
                if (!nm.Contains("shoulder") && !nm.Contains("clavicle"))
                {
                    var d = child.position - limb.position;
                    if (d.sqrMagnitude > 1e-4f)
                        limb.rotation = Quaternion.FromToRotation(d.normalized, Vector3.down) * limb.rotation;
                    limped++;
                }
                limb = child;
                hops++;
            }
        }
        // Targets are read back as local rotations after the world-space edits.
        foreach (var t in bones) to.Add(t.localRotation);
        // This restores the rest pose; the slump itself only shows as Apply advances k.
        Apply(0f);
    }
}
