// Stand-in for Unity's animation module (UnityEngine.AnimationModule, UnityEngine.Playables,
// UnityEngine.Animations): an Animator holds its settings and the parameter values set on it (no state
// machine runs); a clip holds curves, and a manually evaluated PlayableGraph samples a clip's Transform
// curves (local position, rotation, euler angles, scale) onto the animator's hierarchy.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
    }

    public class Avatar : Object { }

    /// <summary>Curves by path, component type and property, as AnimationClip.SetCurve records them.</summary>
    public class AnimationClip : Object
    {
        List<(string path, Type type, string property, AnimationCurve curve)> curves =
            new List<(string, Type, string, AnimationCurve)>();

        internal override Object CopyAsset()
        {
            var c = (AnimationClip)MemberwiseCloneObject();
            c.curves = curves.Select(k => (k.path, k.type, k.property, k.curve.Copy())).ToList();
            return c;
        }

        /// <summary>The time of the last key over all curves.</summary>
        public float length => curves.Count == 0 ? 0f
            : curves.Max(c => c.curve.keys.Length > 0 ? c.curve.keys[c.curve.keys.Length - 1].time : 0f);

        /// <summary>
        /// Curves are kept and sampled for any clip, legacy or not. In Unity, SetCurve only takes
        /// effect at runtime on legacy clips.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            relativePath = relativePath ?? "";
            curves.RemoveAll(c => c.path == relativePath && c.type == type && c.property == propertyName);
            if (curve != null) curves.Add((relativePath, type, propertyName, curve.Copy()));
        }

        /// <summary>Applies the Transform curves at the time (held within the clip) to root and the
        /// children their paths name.</summary>
        internal void SampleTransforms(Transform root, float time)
        {
            time = Mathf.Clamp(time, 0f, length);
            foreach (var g in curves.Where(c => typeof(Transform).IsAssignableFrom(c.type)).GroupBy(c => c.path))
            {
                var t = g.Key.Length == 0 ? root : root.Find(g.Key);
                if (t == null) continue;
                Vector3 pos = t.localPosition, scale = t.localScale, euler = t.localEulerAngles;
                Quaternion rot = t.localRotation;
                bool p = false, r = false, e = false, s = false;
                foreach (var c in g)
                {
                    string prop = c.property.StartsWith("m_") ? c.property.Substring(2) : c.property;
                    int dot = prop.LastIndexOf('.');
                    if (dot < 0 || dot == prop.Length - 1) continue;
                    string basis = prop.Substring(0, dot).ToLowerInvariant();
                    int axis = "xyzw".IndexOf(prop[dot + 1]);
                    if (axis < 0) continue;
                    float v = c.curve.Evaluate(time);
                    switch (basis)
                    {
                        case "localposition" when axis < 3: pos[axis] = v; p = true; break;
                        case "localscale" when axis < 3: scale[axis] = v; s = true; break;
                        case "localeulerangles" when axis < 3:
                        case "localeuleranglesraw" when axis < 3: euler[axis] = v; e = true; break;
                        case "localrotation":
                            if (axis == 0) rot.x = v; else if (axis == 1) rot.y = v; else if (axis == 2) rot.z = v; else rot.w = v;
                            r = true;
                            break;
                    }
                }
                if (p) t.localPosition = pos;
                if (r) t.localRotation = rot;
                else if (e) t.localEulerAngles = euler;
                if (s) t.localScale = scale;
            }
        }
    }

    /// <summary>The controller asset: its clips and the parameters it declares.</summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    }

    /// <summary>Settings and parameter values; the values set are kept by name and read back with the getters.</summary>
    public class Animator : Behaviour
    {
        Dictionary<string, float> floats = new Dictionary<string, float>();
        Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public float speed = 1f;
        public Avatar avatar;
        public RuntimeAnimatorController runtimeAnimatorController;
        public bool applyRootMotion;
        public bool fireEvents = true;
        public AnimatorCullingMode cullingMode = AnimatorCullingMode.AlwaysAnimate;
        public bool writeDefaultValuesOnDisable;
        public bool keepAnimatorStateOnDisable;

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            floats = new Dictionary<string, float>(floats);
            bools = new Dictionary<string, bool>(bools);
        }

        /// <summary>The parameters the controller declares (none without a controller).</summary>
        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController != null ? (AnimatorControllerParameter[])runtimeAnimatorController.parameters.Clone() : new AnimatorControllerParameter[0];

        public void SetFloat(string name, float value) => floats[name] = value;
        /// <summary>
        /// Any name is stored or read here, with no check against the controller's parameters and
        /// no warning. Unity logs a warning for a parameter that does not exist; on a read it gives
        /// the default. A float and a bool under the same name are kept apart, so SetBool("a",
        /// true) leaves GetFloat("a") at 0.
        /// </summary>
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out var v) && v;
        /// <summary>A trigger stays set (GetBool reads true) until ResetTrigger; no state machine consumes it.</summary>
        public void SetTrigger(string name) => bools[name] = true;
        public void ResetTrigger(string name) => bools[name] = false;

        /// <summary>Rebinds to the hierarchy; the parameter values return to their defaults.</summary>
        public void Rebind()
        {
            floats.Clear();
            bools.Clear();
        }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    internal sealed class GraphData
    {
        internal string name;
        internal bool valid = true;
        internal DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
        internal readonly List<OutputNode> outputs = new List<OutputNode>();
    }

    internal sealed class PlayableNode
    {
        internal GraphData graph;
        internal double time;
        internal AnimationClip clip;
        internal bool footIK = true;
    }

    internal sealed class OutputNode
    {
        internal GraphData graph;
        internal string name;
        internal Animator target;
        internal PlayableNode source;
    }

    public struct PlayableHandle
    {
        internal PlayableNode node;
        public bool IsValid() => node != null && node.graph.valid;
        internal PlayableNode Checked =>
            IsValid() ? node : throw new InvalidOperationException("This Playable is invalid. It has either been Disposed or was never created.");
    }

    public struct PlayableOutputHandle
    {
        internal OutputNode node;
        public bool IsValid() => node != null && node.graph.valid;
        internal OutputNode Checked =>
            IsValid() ? node : throw new InvalidOperationException("This PlayableOutput is invalid.");
    }

    public interface IPlayable { PlayableHandle GetHandle(); }

    public interface IPlayableOutput { PlayableOutputHandle GetHandle(); }

    public struct Playable : IPlayable
    {
        internal PlayableHandle handle;
        public static Playable Null => default;
        public PlayableHandle GetHandle() => handle;
        public bool IsValid() => handle.IsValid();
    }

    public struct PlayableGraph
    {
        internal GraphData data;

        public static PlayableGraph Create() => Create(null);
        public static PlayableGraph Create(string name) => new PlayableGraph { data = new GraphData { name = name } };

        public bool IsValid() => data != null && data.valid;

        GraphData Checked => IsValid() ? data : throw new InvalidOperationException("This PlayableGraph is not valid. It has either been destroyed or was never created.");

        internal PlayableNode AddNode(AnimationClip clip) => new PlayableNode { graph = Checked, clip = clip };

        internal OutputNode AddOutput(string name, Animator target)
        {
            var o = new OutputNode { graph = Checked, name = name, target = target };
            data.outputs.Add(o);
            return o;
        }

        /// <summary>
        /// The mode is stored and nothing reads it. The graph has no Play here and never advances
        /// by itself; only Evaluate moves time on. A playing Unity graph in GameTime mode updates
        /// every frame.
        /// </summary>
        public void SetTimeUpdateMode(DirectorUpdateMode value) => Checked.mode = value;

        public void Evaluate() => Evaluate(0f);

        /// <summary>Advances every output's source by deltaTime and applies its clip to the output's animator.</summary>
        public void Evaluate(float deltaTime)
        {
            foreach (var o in Checked.outputs)
            {
                if (o.source == null || o.target == null) continue;
                // Time is only added to, with no wrap, so a clip never loops. SampleTransforms
                // clamps the time to the clip's length, so the last key holds once time passes it.
                o.source.time += deltaTime;
                o.source.clip?.SampleTransforms(o.target.transform, (float)o.source.time);
            }
        }

        public void Destroy() => Checked.valid = false;
    }

    public static class PlayableExtensions
    {
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().Checked.time = value;
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().Checked.time;
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable =>
            output.GetHandle().Checked.source = value.GetHandle().Checked;
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        PlayableHandle handle;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) =>
            new AnimationClipPlayable { handle = new PlayableHandle { node = graph.AddNode(clip) } };

        public PlayableHandle GetHandle() => handle;
        /// <summary>
        /// The flag is stored only; SampleTransforms never reads it, so it has no effect on the
        /// pose.
        /// </summary>
        public void SetApplyFootIK(bool value) => handle.Checked.footIK = value;

        public static implicit operator Playable(AnimationClipPlayable p) => new Playable { handle = p.handle };
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        PlayableOutputHandle handle;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) =>
            new AnimationPlayableOutput { handle = new PlayableOutputHandle { node = graph.AddOutput(name, target) } };

        public PlayableOutputHandle GetHandle() => handle;
    }
}
