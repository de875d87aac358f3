// Stand-in for Unity's Input System package (UnityEngine.InputSystem): actions bound to a control
// path such as "<Keyboard>/3" read their state from a key table that the host program sets
// (InputSystem.SetKey), in place of the device events the engine would deliver.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        // Per control path: whether it is down, and the frame on which it last went down or up.
        static readonly Dictionary<string, (bool down, int changed)> keys = new Dictionary<string, (bool, int)>();

        /// <summary>Sets a control's state; the change shows from the next frame the loop runs.</summary>
        public static void SetKey(string path, bool down)
        {
            var k = path.ToLowerInvariant();
            if (keys.TryGetValue(k, out var s) && s.down == down) return;
            keys[k] = (down, Time.frameCount + 1);
        }

        internal static (bool down, int changed) State(string path) =>
            path != null && keys.TryGetValue(path.ToLowerInvariant(), out var s) && s.changed <= Time.frameCount ? s : (false, -1);

        /// <summary>Releases every key.</summary>
        public static void ResetKeys() => keys.Clear();
    }

    public class InputAction
    {
        public string name { get; }
        /// <summary>The control path the action is bound to.</summary>
        public string bindingPath { get; }

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            bindingPath = binding;
        }

        public bool IsPressed() => InputSystem.State(bindingPath).down;
        public bool WasPressedThisFrame() { var s = InputSystem.State(bindingPath); return s.down && s.changed == Time.frameCount; }

        /// <summary>The bound control's name, e.g. "3" or "Left Ctrl"; empty when unbound.</summary>
        public string GetBindingDisplayString()
        {
            if (string.IsNullOrEmpty(bindingPath)) return "";
            var control = bindingPath.Substring(bindingPath.LastIndexOf('/') + 1);
            var sb = new System.Text.StringBuilder();
            foreach (char c in control)
            {
                if (char.IsUpper(c) && sb.Length > 0) sb.Append(' ');
                sb.Append(sb.Length == 0 ? char.ToUpperInvariant(c) : c);
            }
            return sb.ToString();
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The UI input module; present so the namespace exists.</summary>
    public class InputSystemUIInputModule : MonoBehaviour { }
}
