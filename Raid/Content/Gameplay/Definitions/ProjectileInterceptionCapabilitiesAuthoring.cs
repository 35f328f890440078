using System;

namespace Raid.Content.Gameplay.Definitions
{
    /// <summary>
    /// Enumerates additive capabilities requested from compatible world
    /// projectile interceptors.
    /// </summary>
    [Flags]
    public enum ProjectileInterceptionCapabilitiesAuthoring
    {
        /// <summary>The projectile requests no compatible interception capability.</summary>
        None = 0,

        /// <summary>The projectile may be destroyed by a compatible active protection.</summary>
        Destructible = 1,

        /// <summary>The projectile may be reflected by a compatible directional interceptor.</summary>
        Reflectable = 1 << 1
    }
}
