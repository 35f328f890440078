// Stand-in for the Input System's InputAction: a named action with bindings whose started/performed/canceled
// callbacks fire while it is enabled. No devices are polled: the host or a test fires it through
// UnityEngine.StandIn.InputDriver.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        private static readonly List<InputAction> Enabled = new List<InputAction>();

        private readonly InputBinding[] _bindings;

        public InputAction(string name, params InputBinding[] bindings)
        {
            this.name = name;
            _bindings = bindings ?? Array.Empty<InputBinding>();
        }

        public event Action<CallbackContext> started;

        public event Action<CallbackContext> performed;

        public event Action<CallbackContext> canceled;

        public string name { get; }

        public InputActionMap actionMap { get; internal set; }

        public IReadOnlyList<InputBinding> bindings => _bindings;

        internal static IReadOnlyList<InputAction> EnabledActions => Enabled;

        public void Enable()
        {
            if (!Enabled.Contains(this))
            {
                Enabled.Add(this);
            }
        }

        public void Disable()
        {
            Enabled.Remove(this);
        }

        public int GetBindingIndexForControl(InputControl control)
        {
            for (int index = 0; index < _bindings.Length; index++)
            {
                // Unity matches the control against the controls each binding resolves to, but
                // this stub only compares the binding's path text with the control's path,
                // ignoring case.
                if (control != null && string.Equals(_bindings[index].path, control.path, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }

            return -1;
        }

        internal void Fire(InputActionPhase phase, object value)
        {
            var context = new CallbackContext(phase, value);
            switch (phase)
            {
                case InputActionPhase.Started:
                    started?.Invoke(context);
                    break;
                case InputActionPhase.Performed:
                    performed?.Invoke(context);
                    break;
                case InputActionPhase.Canceled:
                    canceled?.Invoke(context);
                    break;
            }
        }

        public readonly struct CallbackContext
        {
            private readonly InputActionPhase _phase;
            private readonly object _value;

            internal CallbackContext(InputActionPhase phase, object value)
            {
                _phase = phase;
                _value = value;
            }

            public bool started => _phase == InputActionPhase.Started;

            public bool performed => _phase == InputActionPhase.Performed;

            public bool canceled => _phase == InputActionPhase.Canceled;

            /// <summary>No device is polled, so no control fired the action.</summary>
            public InputControl control => null;

            /// <summary>
            /// When the stored value is of another type or is missing, this stub gives default,
            /// whereas Unity throws when the requested type does not match.
            /// </summary>
            public TValue ReadValue<TValue>() where TValue : struct
            {
                return _value is TValue value ? value : default;
            }
        }
    }

    public enum InputActionPhase
    {
        Started,
        Performed,
        Canceled
    }
}
