// Part of the Input System stand-in, with no counterpart in its API: the host's or a test's hand on the
// devices. Press fires an enabled action's started and performed callbacks, with the value given;
// Release its canceled one.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine.StandIn
{
    public static class InputDriver
    {
        /// <summary>Fires started then performed on every enabled action named "Map/Action"; false when none is enabled.</summary>
        public static bool Press(string actionPath, object value = null)
        {
            return Fire(actionPath, value, InputActionPhase.Started, InputActionPhase.Performed);
        }

        /// <summary>Fires canceled on every enabled action named "Map/Action"; false when none is enabled.</summary>
        public static bool Release(string actionPath)
        {
            return Fire(actionPath, null, InputActionPhase.Canceled);
        }

        private static bool Fire(string actionPath, object value, params InputActionPhase[] phases)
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
                    action.Fire(phase, value);
                }
            }

            return targets.Count > 0;
        }
    }
}
