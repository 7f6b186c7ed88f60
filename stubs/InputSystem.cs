// Stand-in for Unity's Input System (UnityEngine.InputSystem, .UI, .DualShock): actions with
// bindings, controls and devices, a player's control scheme, and the UI module's submit action.
// Input arrives by Perform and Press calls instead of hardware.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public InputDevice device { get; protected set; }
    }

    public class InputDevice : InputControl
    {
        public InputDevice(string layout) { this.layout = layout; device = this; }
        public string layout { get; }
    }

    public class Gamepad : InputDevice { public Gamepad(string layout) : base(layout) { } }

    public struct InputBinding
    {
        public string path, groups;
        public string effectivePath => path;
        public static InputBinding MaskByGroup(string group) => new InputBinding { groups = group };
        /// <summary>A mask matches a binding that lists one of the mask's groups.</summary>
        public bool Matches(InputBinding binding)
            => (binding.groups ?? "").Split(';').Intersect((groups ?? "").Split(';'), System.StringComparer.OrdinalIgnoreCase).Any();
    }

    public class InputAction
    {
        private readonly List<InputBinding> bindingList = new List<InputBinding>();
        private readonly List<InputControl> controlList = new List<InputControl>();
        private int performedFrame = -1, heldUntilFrame = -1;

        public InputAction(string name) { this.name = name; }
        public string name { get; }
        public bool enabled { get; set; } = true;
        public IReadOnlyList<InputBinding> bindings => bindingList;
        /// <summary>The controls bound to the action: control i is the device of binding i.</summary>
        public IReadOnlyList<InputControl> controls => controlList;

        public void AddBinding(string path, string groups, InputDevice device)
        {
            bindingList.Add(new InputBinding { path = path, groups = groups });
            controlList.Add(device);
        }
        public int GetBindingIndexForControl(InputControl control) => controlList.IndexOf(control);
        /// <summary>The display string is the control's name from the binding path.</summary>
        public string GetBindingDisplayString(int bindingIndex)
            => bindingList[bindingIndex].effectivePath.Split('/').Last();
        /// <summary>A short press: held in this frame, performed in the next.</summary>
        public void Perform() { heldUntilFrame = Time.frameCount; performedFrame = Time.frameCount + 1; }
        public bool WasPerformedThisFrame() => performedFrame == Time.frameCount;
        public bool IsPressed() => Time.frameCount <= heldUntilFrame;
    }

    public class InputActionReference
    {
        public InputAction action { get; set; }
    }

    public class InputActionAsset
    {
        internal readonly List<InputAction> actions = new List<InputAction>();
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
            => actions.FirstOrDefault(a => a.name == actionNameOrId)
                ?? (throwIfNotFound ? throw new System.ArgumentException(actionNameOrId) : null);
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; } = new InputActionAsset();
        public string currentControlScheme { get; private set; }
        public List<InputDevice> devices { get; } = new List<InputDevice>();
        public void SwitchCurrentControlScheme(string controlScheme, params InputDevice[] devices)
        {
            currentControlScheme = controlScheme;
            this.devices.Clear();
            this.devices.AddRange(devices);
        }
    }

    public static class InputSystem
    {
        /// <summary>Each layout's base layout.</summary>
        private static readonly Dictionary<string, string> Bases = new Dictionary<string, string>
        {
            ["XInputControllerWindows"] = "XInputController", ["XInputController"] = "Gamepad",
            ["DualShock4GamepadHID"] = "DualShockGamepad", ["DualShockGamepad"] = "Gamepad",
        };
        public static bool IsFirstLayoutBasedOnSecond(string firstLayoutName, string secondLayoutName)
        {
            for (var layout = firstLayoutName; layout != null; Bases.TryGetValue(layout, out layout))
                if (layout == secondLayoutName) return true;
            return false;
        }
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    public class DualShockGamepad : Gamepad { public DualShockGamepad(string layout) : base(layout) { } }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        public InputActionReference submit { get; set; } = new InputActionReference { action = new InputAction("UI/Submit") };

        /// <summary>A submit press: the selected object gets OnSubmit while the action is held.</summary>
        public void Submit()
        {
            submit.action.Perform();
            EventSystem.current.Submit();
        }
    }
}
