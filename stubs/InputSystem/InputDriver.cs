// Part of the Input System stand-in, with no counterpart in its API: the host's or a test's hand on the
// devices. Press fires an enabled action's started and performed callbacks, Release its canceled one,
// each with the value and control given (a binding's control marks the button pressed or released).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.StandIn
{
    public static class InputDriver
    {
        /// <summary>Fires started then performed on every enabled action named "Map/Action"; false when none is enabled.</summary>
        public static bool Press(string actionPath, object value = null, ButtonControl control = null)
        {
            if (control != null)
            {
                control.isPressed = true;
            }

            return Fire(actionPath, value, control, InputActionPhase.Started, InputActionPhase.Performed);
        }

        /// <summary>Fires canceled on every enabled action named "Map/Action"; false when none is enabled.</summary>
        public static bool Release(string actionPath, ButtonControl control = null)
        {
            if (control != null)
            {
                control.isPressed = false;
            }

            return Fire(actionPath, null, control, InputActionPhase.Canceled);
        }

        public static void SetMousePosition(Vector2 position)
        {
            Mouse.current.position.SetValue(position);
        }

        private static bool Fire(string actionPath, object value, InputControl control, params InputActionPhase[] phases)
        {
            List<InputAction> targets = InputAction.EnabledActions
                .Where(action => string.Equals(
                    (action.actionMap != null ? action.actionMap.name + "/" : string.Empty) + action.name,
                    actionPath,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();
            foreach (InputActionPhase phase in phases)
            {
                foreach (InputAction action in targets)
                {
                    action.Fire(phase, value, control);
                }
            }

            return targets.Count > 0;
        }
    }
}
