/*
 * Spawns an explosion's shards as a ring of pooled projectiles. Each projectile carries the same
 * attack and the same projectile settings from the definition, and differs only in direction and
 * spawn point. Each one is rented from the given pool using the given prefab. Returns the number
 * spawned.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Explosions;
using Raid.Gameplay.Unity.Projectiles;
using UnityEngine;

namespace Raid.Gameplay.Unity.Explosions;

public static class ExplosiveBurstEmitter2D
{
    private const double DegreesToRadians = Math.PI / 180.0;

    public static int Emit(
        CreatureAttackPayload attack,
        WorldPosition2D origin,
        ExplosiveBurstDefinition definition,
        ProjectileRuntime2D projectilePrefab,
        ProjectilePoolRuntime2D projectiles
    )
    {
        // All inputs are checked before the loop, so an invalid call throws before any projectile
        // is rented.
        if (!attack.IsInitialized || !attack.HasSourceEntity)
            throw new ArgumentException(
                "Explosion attack должен содержать инициализированный source.",
                nameof(attack)
            );
        if (!definition.IsInitialized)
            throw new ArgumentException(
                "Explosion definition должен быть инициализирован.",
                nameof(definition)
            );
        if (projectilePrefab == null)
            throw new ArgumentNullException(nameof(projectilePrefab));
        if (projectiles == null)
            throw new ArgumentNullException(nameof(projectiles));
        if (!projectiles.IsInitialized)
            throw new InvalidOperationException(
                "Projectile pool должен быть инициализирован до explosion."
            );

        // Directions are evenly spaced over a full turn, starting from the offset. With 8
        // projectiles the step is 45°, so a 10° offset gives headings of 10°, 55°, ... 325°.
        var angleStep = 360f / definition.ProjectileCount;
        for (var index = 0; index < definition.ProjectileCount; index++)
        {
            var angle =
                (definition.AngleOffsetDegrees + angleStep * index)
                * DegreesToRadians;
            var direction = new Gameplay.Aiming.AimDirection2D(
                (float)Math.Cos(angle),
                (float)Math.Sin(angle)
            );
            // Each spawn point sits SpawnOffset units along its own direction. For example, origin
            // (0, 0), offset 0.5 and 90° give (0, 0.5).
            var spawn = new WorldPosition2D(
                origin.X + direction.X * definition.SpawnOffset,
                origin.Y + direction.Y * definition.SpawnOffset
            );
            var launch = new ProjectileLaunchData2D(
                attack,
                spawn,
                direction,
                definition.ProjectileRadius,
                definition.ProjectileLength,
                definition.ProjectileSpeed,
                definition.ProjectileLifetime,
                definition.ProjectileMaxDistance,
                definition.InterceptionCapabilities
            );
            projectiles.Rent(projectilePrefab, in launch);
        }
        return definition.ProjectileCount;
    }
}
