/*
 * Builds the game's two input action maps in code and wraps each one in a small readonly struct
 * that hands out its actions by position. The maps are not enabled here: callers turn each one on
 * with Enable, and Dispose disables both. Copies of a wrapper struct share the same map, so
 * enabling through one copy affects them all.
 */
using System;
using UnityEngine.InputSystem;

namespace Raid.Unity.Input.Generated
{
    /// <summary>
    /// The game's input actions: the Player map (Move as a 2D composite of up/down/left/right, Jump,
    /// Dash, Attack, RangedAttack, Interact) and the UI map (Cancel, RunOverview).
    /// </summary>
    public sealed class RaidInputActions : IDisposable
    {
        public RaidInputActions()
        {
            // The index properties below rely on the order of actions in this list; inserting or
            // moving an action shifts Jump through Interact.
            Player = new PlayerActions(new InputActionMap(
                "Player",
                new InputAction(
                    "Move",
                    new InputBinding("2DVector", isComposite: true),
                    new InputBinding("<Keyboard>/w", "up", isPartOfComposite: true),
                    new InputBinding("<Keyboard>/s", "down", isPartOfComposite: true),
                    new InputBinding("<Keyboard>/a", "left", isPartOfComposite: true),
                    new InputBinding("<Keyboard>/d", "right", isPartOfComposite: true)),
                new InputAction("Jump", new InputBinding("<Keyboard>/space")),
                new InputAction("Dash", new InputBinding("<Keyboard>/leftShift")),
                new InputAction("Attack", new InputBinding("<Mouse>/leftButton")),
                new InputAction("RangedAttack", new InputBinding("<Mouse>/rightButton")),
                new InputAction("Interact", new InputBinding("<Keyboard>/e"))));
            UI = new UIActions(new InputActionMap(
                "UI",
                new InputAction("Cancel", new InputBinding("<Keyboard>/escape")),
                new InputAction("RunOverview", new InputBinding("<Keyboard>/tab"))));
        }

        public PlayerActions Player { get; }

        public UIActions UI { get; }

        public void Dispose()
        {
            Player.Disable();
            UI.Disable();
        }

        public readonly struct PlayerActions
        {
            private readonly InputActionMap _map;

            public PlayerActions(InputActionMap map)
            {
                _map = map;
            }

            /// <summary>
            /// Index 0 is Move because Move is the first action passed to the Player map.
            /// </summary>
            public InputAction Move => _map.actions[0];

            public InputAction Jump => _map.actions[1];

            public InputAction Dash => _map.actions[2];

            public InputAction Attack => _map.actions[3];

            public InputAction RangedAttack => _map.actions[4];

            public InputAction Interact => _map.actions[5];

            public void Enable() => _map.Enable();

            public void Disable() => _map.Disable();
        }

        public readonly struct UIActions
        {
            private readonly InputActionMap _map;

            public UIActions(InputActionMap map)
            {
                _map = map;
            }

            /// <summary>
            /// Cancel is index 0 and RunOverview is index 1, matching the order of the UI map in
            /// the constructor.
            /// </summary>
            public InputAction Cancel => _map.actions[0];

            public InputAction RunOverview => _map.actions[1];

            public void Enable() => _map.Enable();

            public void Disable() => _map.Disable();
        }
    }
}
