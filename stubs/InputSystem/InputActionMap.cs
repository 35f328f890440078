// Stand-in for the Input System's InputActionMap: a named group of actions enabled and disabled together.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public sealed class InputActionMap
    {
        private readonly InputAction[] _actions;

        /// <summary>
        /// Unity's constructor takes only a name, and actions join a map through AddAction.
        /// </summary>
        public InputActionMap(string name, params InputAction[] actions)
        {
            this.name = name;
            _actions = actions;
            foreach (InputAction action in actions)
            {
                action.actionMap = this;
            }
        }

        public string name { get; }

        public IReadOnlyList<InputAction> actions => _actions;

        public void Enable()
        {
            foreach (InputAction action in _actions)
            {
                action.Enable();
            }
        }

        public void Disable()
        {
            foreach (InputAction action in _actions)
            {
                action.Disable();
            }
        }
    }
}
