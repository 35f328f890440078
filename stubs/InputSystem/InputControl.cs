// Stand-in for the Input System's controls: a control with a path, a button that is pressed or not, and a 2D vector control.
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

        public bool isPressed { get; internal set; }
    }

    public sealed class Vector2Control : InputControl
    {
        private Vector2 _value;

        public Vector2Control(string path)
            : base(path)
        {
        }

        public Vector2 ReadValue() => _value;

        internal void SetValue(Vector2 value) => _value = value;
    }
}
