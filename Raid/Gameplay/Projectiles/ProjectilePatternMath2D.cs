/*
 * Three enums name projectile motion, impact follow-up and interception kinds.
 */
using System;

namespace Raid.Gameplay.Projectiles
{
    public enum ProjectileMotionKind2D
    {
        Linear,
        Ballistic
    }

    public enum ProjectileImpactFollowUpKind : byte
    {
        None,
        Explosion,
        Bounce
    }

    /// <summary>
    /// The implicit values 0, 1 and 2 are distinct bits, so both capabilities together make 3.
    /// </summary>
    [Flags]
    public enum ProjectileInterceptionCapabilities
    {
        None,
        Destructible,
        Reflectable
    }
}
