// Stand-in for the Input System's controls: a control with a path, a button (never pressed: no device is
// polled), and a 2D vector control that reads zero.
namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public InputControl(string path)
        {
            this.path = path;
        }

        public string path { get; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class ButtonControl : InputControl
    {
        public ButtonControl(string path)
            : base(path)
        {
        }

        public bool isPressed { get; }
    }

    public sealed class Vector2Control : InputControl
    {
        public Vector2Control(string path)
            : base(path)
        {
        }

        public Vector2 ReadValue() => Vector2.zero;
    }
}
