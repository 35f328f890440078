/*
 * Exposes a supporting body's velocity as a Vector2.
 */
using UnityEngine;

namespace Raid.Gameplay.Unity.Physics
{
    public interface ISupportingBodyVelocityProvider2D
    {
        Vector2 SupportingVelocity { get; }
    }
}
