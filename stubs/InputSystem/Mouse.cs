// Stand-in for the Input System's Mouse: one mouse whose pointer stays at the screen's origin (no device is polled).
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control("<Mouse>/position");
    }
}
