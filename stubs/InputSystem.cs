// Stand-in for Unity's Input System: actions with bindings and overrides, fired by a host-side press of a control path.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public struct InputBinding
    {
        public string path, overridePath;
        public string effectivePath => overridePath ?? path;
    }

    public class InputActionMap(string name)
    {
        public string name { get; } = name;
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null) => new(name, type, binding);
    }

    public class InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
    {
        private static readonly List<InputAction> Enabled = new();
        private readonly InputBinding[] _bindings = binding == null ? [] : [new InputBinding { path = binding }];

        public string name { get; } = name;
        public InputActionType type { get; } = type;
        public IReadOnlyList<InputBinding> bindings => _bindings;
        public bool enabled => Enabled.Contains(this);
        public event Action<CallbackContext> performed;

        public void Enable()
        {
            if (!enabled) Enabled.Add(this);
        }

        public void Disable() => Enabled.Remove(this);
        public void ApplyBindingOverride(int bindingIndex, string path) => _bindings[bindingIndex].overridePath = path;

        // Host side: a press of a control path ("<Keyboard>/h") fires every enabled action bound to it.
        public static void Press(string controlPath)
        {
            foreach (InputAction a in Enabled.ToArray())
                if (a._bindings.Any(b => b.effectivePath == controlPath)) a.performed?.Invoke(new CallbackContext());
        }

        public struct CallbackContext { }
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 2 }

        // The control's name, then its device in brackets unless omitted: "h [Keyboard]".
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None)
        {
            int slash = path.LastIndexOf('/');
            string control = path[(slash + 1)..];
            return slash < 0 || options.HasFlag(HumanReadableStringOptions.OmitDevice) ? control : $"{control} [{path[..slash].Trim('<', '>')}]";
        }
    }
}
