/*
 * Describes how to launch one explosive projectile: a ballistic motion, a spawn point, size, fuse
 * time and the area hit it delivers, plus optional shard burst settings. Both public constructors
 * funnel into a private one that validates every argument and throws before any property is set. A
 * flag tells that constructor whether the shard part is checked and meaningful. IsInitialized
 * re-evaluates the same rules over the stored values, so a default instance, whose flag field is
 * false, reports false. All properties are get-only, so a validated value cannot change
 * afterwards.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Explosions;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Unity.Projectiles;

namespace Raid.Gameplay.Unity.Explosions;

public readonly struct ExplosiveProjectileLaunchData2D
{
    /// <summary>
    /// False in a default instance; every constructor sets it only after validation succeeds.
    /// </summary>
    private readonly bool _isInitialized;

    /// <summary>
    /// Area-only launch. Shard fields get default values and a null prefab, and hasShardBurst false
    /// skips their validation, so HasShardBurst reads false.
    /// </summary>
    public ExplosiveProjectileLaunchData2D(
        CreatureAttackPayload areaAttack,
        WorldPosition2D spawnPosition,
        ProjectileMotion2D motion,
        float projectileRadius,
        float projectileLength,
        float fuseDuration,
        ExplosiveAreaHitDefinition areaDefinition
    )
        : this(
            areaAttack,
            default,
            spawnPosition,
            motion,
            projectileRadius,
            projectileLength,
            fuseDuration,
            areaDefinition,
            default,
            null,
            0,
            hasShardBurst: false
        )
    {
    }

    /// <summary>
    /// Launch with a shard burst. The shard attack, burst definition and prefab are all validated,
    /// so none of them may be default or null.
    /// </summary>
    public ExplosiveProjectileLaunchData2D(
        CreatureAttackPayload areaAttack,
        CreatureAttackPayload shardAttack,
        WorldPosition2D spawnPosition,
        ProjectileMotion2D motion,
        float projectileRadius,
        float projectileLength,
        float fuseDuration,
        ExplosiveAreaHitDefinition areaDefinition,
        ExplosiveBurstDefinition shardBurstDefinition,
        ProjectileRuntime2D? shardProjectilePrefab,
        int shardProjectilePrewarmCount
    )
        : this(
            areaAttack,
            shardAttack,
            spawnPosition,
            motion,
            projectileRadius,
            projectileLength,
            fuseDuration,
            areaDefinition,
            shardBurstDefinition,
            shardProjectilePrefab,
            shardProjectilePrewarmCount,
            hasShardBurst: true
        )
    {
    }

    /// <summary>
    /// The area attack is validated first, then the shard burst when requested, then motion, spawn
    /// position, size, fuse and area definition. The first check that fails throws.
    /// </summary>
    private ExplosiveProjectileLaunchData2D(
        CreatureAttackPayload areaAttack,
        CreatureAttackPayload shardAttack,
        WorldPosition2D spawnPosition,
        ProjectileMotion2D motion,
        float projectileRadius,
        float projectileLength,
        float fuseDuration,
        ExplosiveAreaHitDefinition areaDefinition,
        ExplosiveBurstDefinition shardBurstDefinition,
        ProjectileRuntime2D? shardProjectilePrefab,
        int shardProjectilePrewarmCount,
        bool hasShardBurst
    )
    {
        ValidateAreaAttack(areaAttack);
        if (hasShardBurst)
        {
            ValidateShardBurst(
                areaAttack,
                shardAttack,
                shardBurstDefinition,
                shardProjectilePrefab!,
                shardProjectilePrewarmCount
            );
        }
        // Only an initialized ballistic motion is accepted; any other kind throws
        // ArgumentException.
        if (!motion.IsInitialized
            || motion.Kind != ProjectileMotionKind2D.Ballistic)
        {
            throw new ArgumentException(
                "Physical explosive требует инициализированный ballistic motion.",
                nameof(motion)
            );
        }

        // Failures on either coordinate report the spawnPosition parameter name.
        EnsureFinite(spawnPosition.X, nameof(spawnPosition));
        EnsureFinite(spawnPosition.Y, nameof(spawnPosition));
        EnsurePositiveFinite(projectileRadius, nameof(projectileRadius));
        // Must follow the radius check, because the length rule is measured against the diameter.
        EnsureProjectileLength(projectileLength, projectileRadius);
        EnsurePositiveFinite(fuseDuration, nameof(fuseDuration));
        if (!areaDefinition.IsInitialized)
            throw new ArgumentException(
                "Area definition должна быть инициализирована.",
                nameof(areaDefinition)
            );

        AreaAttack = areaAttack;
        ShardAttack = shardAttack;
        SpawnPosition = spawnPosition;
        Motion = motion;
        ProjectileRadius = projectileRadius;
        ProjectileLength = projectileLength;
        FuseDuration = fuseDuration;
        AreaDefinition = areaDefinition;
        ShardBurstDefinition = shardBurstDefinition;
        ShardProjectilePrefab = shardProjectilePrefab;
        ShardProjectilePrewarmCount = shardProjectilePrewarmCount;
        HasShardBurst = hasShardBurst;
        _isInitialized = true;
    }

    public CreatureAttackPayload AreaAttack { get; }
    public CreatureAttackPayload ShardAttack { get; }
    public WorldPosition2D SpawnPosition { get; }
    public ProjectileMotion2D Motion { get; }
    public float ProjectileRadius { get; }
    public float ProjectileLength { get; }
    public float FuseDuration { get; }
    public ExplosiveAreaHitDefinition AreaDefinition { get; }
    public ExplosiveBurstDefinition ShardBurstDefinition { get; }
    public ProjectileRuntime2D? ShardProjectilePrefab { get; }
    public int ShardProjectilePrewarmCount { get; }
    public bool HasShardBurst { get; }

    /// <summary>
    /// Recomputed on every read instead of cached. When a shard burst is set, this includes the
    /// prefab scene check.
    /// </summary>
    public bool IsInitialized
    {
        get
        {
            return _isInitialized
                && IsAreaAttackValid(AreaAttack)
                && Motion.IsInitialized
                && Motion.Kind == ProjectileMotionKind2D.Ballistic
                && IsFinite(SpawnPosition.X)
                && IsFinite(SpawnPosition.Y)
                && IsPositiveFinite(ProjectileRadius)
                && IsValidProjectileLength(ProjectileLength, ProjectileRadius)
                && IsPositiveFinite(FuseDuration)
                && AreaDefinition.IsInitialized
                && (!HasShardBurst || IsShardBurstValid(
                    AreaAttack,
                    ShardAttack,
                    ShardBurstDefinition,
                    ShardProjectilePrefab!,
                    ShardProjectilePrewarmCount
                ));
        }
    }

    private static void ValidateAreaAttack(CreatureAttackPayload areaAttack)
    {
        if (!IsAreaAttackValid(areaAttack))
            throw new ArgumentException(
                "Area attack должен быть инициализированной untargeted атакой с source.",
                nameof(areaAttack)
            );
    }

    /// <summary>
    /// An attack that has an intended target fails, as does one without a source entity.
    /// </summary>
    private static bool IsAreaAttackValid(CreatureAttackPayload areaAttack)
    {
        return areaAttack.IsInitialized
            && areaAttack.HasSourceEntity
            && !areaAttack.HasIntendedTarget;
    }

    private static void ValidateShardBurst(
        CreatureAttackPayload areaAttack,
        CreatureAttackPayload shardAttack,
        ExplosiveBurstDefinition shardBurstDefinition,
        ProjectileRuntime2D shardProjectilePrefab,
        int shardProjectilePrewarmCount)
    {
        if (!IsShardBurstValid(
                areaAttack,
                shardAttack,
                shardBurstDefinition,
                shardProjectilePrefab,
                shardProjectilePrewarmCount
            ))
        {
            throw new ArgumentException(
                "Shard burst explosive содержит некорректную конфигурацию."
            );
        }
    }

    /// <summary>
    /// The shard attack must share the area attack's source entity and faction but carry a
    /// different attack ID. The prefab must not belong to a valid scene, which is true of a prefab
    /// asset and not of a scene instance. A prewarm count of 0 is allowed.
    /// </summary>
    private static bool IsShardBurstValid(
        CreatureAttackPayload areaAttack,
        CreatureAttackPayload shardAttack,
        ExplosiveBurstDefinition shardBurstDefinition,
        ProjectileRuntime2D? shardProjectilePrefab,
        int shardProjectilePrewarmCount)
    {
        return shardAttack.IsInitialized
            && shardAttack.HasSourceEntity
            && !shardAttack.HasIntendedTarget
            && areaAttack.SourceEntityId == shardAttack.SourceEntityId
            && areaAttack.SourceFaction == shardAttack.SourceFaction
            && areaAttack.AttackId != shardAttack.AttackId
            && shardBurstDefinition.IsInitialized
            && shardProjectilePrefab != null
            && !shardProjectilePrefab.gameObject.scene.IsValid()
            && shardProjectilePrewarmCount >= 0;
    }

    private static void EnsureProjectileLength(
        float projectileLength,
        float projectileRadius
    )
    {
        if (!IsValidProjectileLength(projectileLength, projectileRadius))
            throw new ArgumentOutOfRangeException(
                nameof(projectileLength),
                projectileLength,
                "Длина explosive projectile должна быть конечной и не меньше диаметра."
            );
    }

    /// <summary>
    /// Length may not be shorter than the diameter: with radius 0.1, 0.2 or more passes and 0.15
    /// fails.
    /// </summary>
    private static bool IsValidProjectileLength(
        float projectileLength,
        float projectileRadius
    )
    {
        return IsPositiveFinite(projectileLength)
            && projectileLength >= projectileRadius * 2f;
    }

    private static void EnsurePositiveFinite(float value, string parameterName)
    {
        if (!IsPositiveFinite(value))
            throw new ArgumentOutOfRangeException(
                parameterName,
                value,
                "Значение должно быть конечным и положительным."
            );
    }

    private static void EnsureFinite(float value, string parameterName)
    {
        if (!IsFinite(value))
            throw new ArgumentOutOfRangeException(
                parameterName,
                value,
                "Значение должно быть конечным."
            );
    }

    private static bool IsPositiveFinite(float value) =>
        IsFinite(value) && value > 0f;

    private static bool IsFinite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);
}
