using System;
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Combat;

namespace Raid.Gameplay.Weapons.EnemyRanged
{
    /// <summary>
    /// Неизменяемая идентичность ranged attempt и параметры projectile, зафиксированные при подготовке выстрела.
    /// </summary>
    public readonly struct EnemyRangedAttackSnapshot : IEquatable<EnemyRangedAttackSnapshot>
    {
        /// <summary>
        /// Set only by the constructor. It is part of Equals and GetHashCode, and IsInitialized
        /// requires it.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Фиксирует attack payload, направление выстрела и параметры projectile.
        /// </summary>
        /// <param name="attack">Combat payload с enemy source и intended target.</param>
        /// <param name="aimDirection">Нормализованное направление выстрела.</param>
        /// <param name="maxDistance">Максимальная дальность выстрела.</param>
        /// <param name="projectileSpawnOffset">Смещение точки spawn projectile от origin вдоль aim.</param>
        /// <param name="projectileRadius">Радиус projectile.</param>
        /// <param name="projectileLength">Полная длина projectile, не меньше диаметра.</param>
        /// <param name="projectileSpeed">Скорость projectile.</param>
        /// <param name="projectileLifetime">Время жизни projectile в секундах.</param>
        public EnemyRangedAttackSnapshot(
            CreatureAttackPayload attack,
            AimDirection2D aimDirection,
            float maxDistance,
            float projectileSpawnOffset,
            float projectileRadius,
            float projectileLength,
            float projectileSpeed,
            float projectileLifetime)
        {
            // The payload must come from an enemy-faction source entity and carry an intended
            // target. Payloads without either are rejected, whatever their damage.
            if (!attack.IsInitialized || !attack.HasSourceEntity || attack.SourceFaction != CreatureFaction.Enemy
                || !attack.HasIntendedTarget)
            {
                throw new ArgumentException(
                    "Ranged attack должен содержать enemy source и intended target.",
                    nameof(attack));
            }

            if (!aimDirection.IsInitialized)
            {
                throw new ArgumentException("Направление выстрела должно быть инициализировано.", nameof(aimDirection));
            }

            // All distances, sizes, speed and lifetime must be strictly positive. The only
            // exception is the spawn offset, where zero means spawning at the origin.
            EnsurePositiveFinite(maxDistance, nameof(maxDistance));
            EnsureNonNegativeFinite(projectileSpawnOffset, nameof(projectileSpawnOffset));
            EnsurePositiveFinite(projectileRadius, nameof(projectileRadius));
            // Runs after the radius check, so a bad radius is reported under projectileRadius
            // before the length is checked against it.
            EnsureProjectileLength(projectileLength, projectileRadius);
            EnsurePositiveFinite(projectileSpeed, nameof(projectileSpeed));
            EnsurePositiveFinite(projectileLifetime, nameof(projectileLifetime));

            // Assigned only after every check passes, so a constructed snapshot always satisfies
            // IsInitialized.
            Attack = attack;
            AimDirection = aimDirection;
            MaxDistance = maxDistance;
            ProjectileSpawnOffset = projectileSpawnOffset;
            ProjectileRadius = projectileRadius;
            ProjectileLength = projectileLength;
            ProjectileSpeed = projectileSpeed;
            ProjectileLifetime = projectileLifetime;
            // Set last. Default snapshots keep false and fail IsInitialized even where their other
            // fields might compare equal.
            _isInitialized = true;
        }

        /// <summary>
        /// Стабильный attack payload.
        /// </summary>
        public CreatureAttackPayload Attack { get; }

        /// <summary>
        /// Нормализованное направление выстрела.
        /// </summary>
        public AimDirection2D AimDirection { get; }

        /// <summary>
        /// Максимальная дальность выстрела.
        /// </summary>
        public float MaxDistance { get; }

        /// <summary>
        /// Расстояние spawn origin вдоль того же ray.
        /// </summary>
        public float ProjectileSpawnOffset { get; }

        /// <summary>
        /// Радиус capsule projectile.
        /// </summary>
        public float ProjectileRadius { get; }

        /// <summary>
        /// Полная длина capsule projectile.
        /// </summary>
        public float ProjectileLength { get; }

        /// <summary>
        /// Скорость projectile.
        /// </summary>
        public float ProjectileSpeed { get; }

        /// <summary>
        /// Время жизни projectile от spawn.
        /// </summary>
        public float ProjectileLifetime { get; }

        /// <summary>
        /// 2D hit направление из aim.
        /// </summary>
        public CreatureHitDirection2D HitDirection => new CreatureHitDirection2D(AimDirection.X, AimDirection.Y);

        /// <summary>
        /// Snapshot успешно сформирован и удовлетворяет всем инвариантам.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized
            && Attack.IsInitialized
            && Attack.HasSourceEntity
            && Attack.SourceFaction == CreatureFaction.Enemy
            && Attack.HasIntendedTarget
            && AimDirection.IsInitialized
            && IsPositiveFinite(MaxDistance)
            && IsNonNegativeFinite(ProjectileSpawnOffset)
            && IsPositiveFinite(ProjectileRadius)
            && IsValidProjectileLength(ProjectileLength, ProjectileRadius)
            && IsPositiveFinite(ProjectileSpeed)
            && IsPositiveFinite(ProjectileLifetime);

        /// <summary>
        /// Сравнивает attack payload, направление и параметры projectile.
        /// </summary>
        /// <param name="other">Сравниваемый attack snapshot.</param>
        public bool Equals(EnemyRangedAttackSnapshot other)
            => Attack.AttackId == other.Attack.AttackId
               && Attack.SourceEntityId == other.Attack.SourceEntityId
               && Attack.SourceFaction == other.Attack.SourceFaction
               && Attack.IntendedTargetId == other.Attack.IntendedTargetId
               && Attack.OutgoingDamage.Equals(other.Attack.OutgoingDamage)
               && Attack.BaseKnockbackVelocity.Equals(other.Attack.BaseKnockbackVelocity)
               && Attack.IsCritical == other.Attack.IsCritical
               && Attack.HitStunDuration.Equals(other.Attack.HitStunDuration)
               && AimDirection.Equals(other.AimDirection)
               && MaxDistance.Equals(other.MaxDistance)
               && ProjectileSpawnOffset.Equals(other.ProjectileSpawnOffset)
               && ProjectileRadius.Equals(other.ProjectileRadius)
               && ProjectileLength.Equals(other.ProjectileLength)
               && ProjectileSpeed.Equals(other.ProjectileSpeed)
               && ProjectileLifetime.Equals(other.ProjectileLifetime)
               && _isInitialized == other._isInitialized;

        /// <summary>
        /// Сравнивает объект, если это EnemyRangedAttackSnapshot; иначе возвращает false.
        /// </summary>
        /// <param name="obj">Сравниваемый объект.</param>
        public override bool Equals(object obj) => obj is EnemyRangedAttackSnapshot other && Equals(other);

        /// <summary>
        /// Возвращает хеш-код, составленный из всех сравниваемых значений.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                // This hashes the same individual Attack fields that Equals compares, not the
                // whole payload, so equal snapshots get equal hashes. A field added to one must be
                // added to the other.
                var hashCode = Attack.AttackId.GetHashCode();
                hashCode = (hashCode * 397) ^ Attack.SourceEntityId.GetHashCode();
                hashCode = (hashCode * 397) ^ Attack.SourceFaction.GetHashCode();
                hashCode = (hashCode * 397) ^ Attack.IntendedTargetId.GetHashCode();
                hashCode = (hashCode * 397) ^ Attack.OutgoingDamage.GetHashCode();
                hashCode = (hashCode * 397) ^ Attack.BaseKnockbackVelocity.GetHashCode();
                hashCode = (hashCode * 397) ^ Attack.IsCritical.GetHashCode();
                hashCode = (hashCode * 397) ^ Attack.HitStunDuration.GetHashCode();
                hashCode = (hashCode * 397) ^ AimDirection.GetHashCode();
                hashCode = (hashCode * 397) ^ MaxDistance.GetHashCode();
                hashCode = (hashCode * 397) ^ ProjectileSpawnOffset.GetHashCode();
                hashCode = (hashCode * 397) ^ ProjectileRadius.GetHashCode();
                hashCode = (hashCode * 397) ^ ProjectileLength.GetHashCode();
                hashCode = (hashCode * 397) ^ ProjectileSpeed.GetHashCode();
                hashCode = (hashCode * 397) ^ ProjectileLifetime.GetHashCode();
                // The flag is mixed in last to match its place in Equals.
                hashCode = (hashCode * 397) ^ _isInitialized.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Сравнивает value attack snapshot.
        /// </summary>
        /// <param name="left">Левый attack snapshot.</param>
        /// <param name="right">Правый attack snapshot.</param>
        public static bool operator ==(EnemyRangedAttackSnapshot left, EnemyRangedAttackSnapshot right) => left.Equals(right);

        /// <summary>
        /// Сравнивает value attack snapshot.
        /// </summary>
        /// <param name="left">Левый attack snapshot.</param>
        /// <param name="right">Правый attack snapshot.</param>
        public static bool operator !=(EnemyRangedAttackSnapshot left, EnemyRangedAttackSnapshot right)
            => !left.Equals(right);

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsNonNegativeFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
            }
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsPositiveFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и положительным.");
            }
        }

        /// <summary>
        /// Zero is accepted; this is used only for the spawn offset.
        /// </summary>
        private static bool IsNonNegativeFinite(float value) => IsFinite(value) && value >= 0f;

        private static bool IsPositiveFinite(float value) => IsFinite(value) && value > 0f;

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        private static void EnsureProjectileLength(float projectileLength, float projectileRadius)
        {
            if (!IsValidProjectileLength(projectileLength, projectileRadius))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(projectileLength),
                    projectileLength,
                    "Длина projectile должна быть конечной и не меньше его диаметра.");
            }
        }

        /// <summary>
        /// Called with stored values from IsInitialized as well as from the constructor, so it
        /// checks both inputs itself. Example: a radius of 0.25 needs a length of at least 0.5; a
        /// length of 0.5 passes and 0.4 fails.
        /// </summary>
        private static bool IsValidProjectileLength(float projectileLength, float projectileRadius)
        {
            // Non-finite or non-positive inputs return false before the product is formed, so NaN
            // never reaches the final comparison.
            if (!IsPositiveFinite(projectileLength) || !IsPositiveFinite(projectileRadius))
            {
                return false;
            }

            // The capsule length must be at least its diameter.
            return projectileLength >= projectileRadius * 2d;
        }

        /// <summary>
        /// Возвращает неизменяемую копию с тем же combat payload и параметрами projectile,
        /// но с новым направлением выстрела.
        /// </summary>
        /// <param name="aimDirection">Новое направление выстрела.</param>
        public EnemyRangedAttackSnapshot WithAimDirection(AimDirection2D aimDirection)
        {
            // A default snapshot throws InvalidOperationException here. An uninitialized new aim
            // is rejected later by the constructor with ArgumentException.
            if (!IsInitialized)
            {
                throw new System.InvalidOperationException(
                    "Изменение aim требует инициализированный attack snapshot.");
            }

            // The payload and projectile values are reused as they are. The constructor runs every
            // check again, including the enemy-source and target rules.
            return new EnemyRangedAttackSnapshot(
                Attack,
                aimDirection,
                MaxDistance,
                ProjectileSpawnOffset,
                ProjectileRadius,
                ProjectileLength,
                ProjectileSpeed,
                ProjectileLifetime);
        }
    }
    /// <summary>
    /// Payload выстрела: зафиксированный attack snapshot и fire-time origin.
    /// </summary>
    public readonly struct EnemyRangedShotSnapshot : IEquatable<EnemyRangedShotSnapshot>
    {
        /// <summary>
        /// Distinguishes a constructed shot from default; it is part of equality and IsInitialized.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Объединяет attack snapshot с origin выстрела.
        /// </summary>
        /// <param name="attackSnapshot">Зафиксированный attack snapshot.</param>
        /// <param name="attackOrigin">Позиция врага в момент выстрела.</param>
        public EnemyRangedShotSnapshot(
            EnemyRangedAttackSnapshot attackSnapshot,
            WorldPosition2D attackOrigin)
        {
            // Only the attack snapshot is checked; any origin position is accepted.
            if (!attackSnapshot.IsInitialized)
            {
                throw new ArgumentException(
                    "Attack snapshot должен быть инициализирован.",
                    nameof(attackSnapshot));
            }

            AttackSnapshot = attackSnapshot;
            // The spawn point is the origin moved along the aim by the spawn offset. For example,
            // origin (2, 3), aim (1, 0) and offset 0.5 give (2.5, 3).
            AttackOrigin = attackOrigin;
            // Set last, after the snapshot check has passed, so IsInitialized holds for every
            // constructed shot.
            _isInitialized = true;
        }

        /// <summary>
        /// Зафиксированный attack snapshot с aim, уроном и параметрами projectile.
        /// </summary>
        public EnemyRangedAttackSnapshot AttackSnapshot { get; }

        /// <summary>
        /// Stable combat payload выстрела.
        /// </summary>
        public CreatureAttackPayload Attack => AttackSnapshot.Attack;

        /// <summary>
        /// 2D origin выстрела.
        /// </summary>
        public WorldPosition2D AttackOrigin { get; }

        /// <summary>
        /// Направление выстрела, используемое для spawn line и hit direction.
        /// </summary>
        public AimDirection2D AimDirection => AttackSnapshot.AimDirection;

        /// <summary>
        /// 2D hit направление, полученное из aim.
        /// </summary>
        public CreatureHitDirection2D HitDirection => AttackSnapshot.HitDirection;

        /// <summary>
        /// Максимальная дальность выстрела.
        /// </summary>
        public float MaxDistance => AttackSnapshot.MaxDistance;

        /// <summary>
        /// Смещение точки spawn projectile от origin вдоль aim.
        /// </summary>
        public float ProjectileSpawnOffset => AttackSnapshot.ProjectileSpawnOffset;

        /// <summary>
        /// Радиус projectile capsule.
        /// </summary>
        public float ProjectileRadius => AttackSnapshot.ProjectileRadius;

        /// <summary>
        /// Полная длина projectile capsule.
        /// </summary>
        public float ProjectileLength => AttackSnapshot.ProjectileLength;

        /// <summary>
        /// Скорость projectile.
        /// </summary>
        public float ProjectileSpeed => AttackSnapshot.ProjectileSpeed;

        /// <summary>
        /// Время жизни projectile от spawn.
        /// </summary>
        public float ProjectileLifetime => AttackSnapshot.ProjectileLifetime;

        /// <summary>
        /// Origin плюс spawn offset вдоль направления выстрела.
        /// </summary>
        public WorldPosition2D ProjectileSpawnPoint => new WorldPosition2D(
            AttackOrigin.X + (AimDirection.X * ProjectileSpawnOffset),
            AttackOrigin.Y + (AimDirection.Y * ProjectileSpawnOffset));

        /// <summary>
        /// Snapshot сформирован и содержит инициализированный attack snapshot.
        /// </summary>
        public bool IsInitialized => _isInitialized && AttackSnapshot.IsInitialized;

        /// <summary>
        /// Сравнивает attack snapshot и origin выстрела.
        /// </summary>
        /// <param name="other">Срез другого выстрела.</param>
        public bool Equals(EnemyRangedShotSnapshot other)
            => AttackSnapshot.Equals(other.AttackSnapshot)
               && AttackOrigin.Equals(other.AttackOrigin)
               && _isInitialized == other._isInitialized;

        /// <summary>
        /// Сравнивает объект, если это EnemyRangedShotSnapshot; иначе возвращает false.
        /// </summary>
        /// <param name="obj">Сравниваемый объект.</param>
        public override bool Equals(object obj) => obj is EnemyRangedShotSnapshot other && Equals(other);

        /// <summary>
        /// Возвращает хеш-код, составленный из всех сравниваемых значений.
        /// </summary>
        public override int GetHashCode()
            => unchecked(((AttackSnapshot.GetHashCode() * 397) ^ AttackOrigin.GetHashCode()) * 397)
               ^ _isInitialized.GetHashCode();

        /// <summary>
        /// Сравнивает value ranged shot snapshot.
        /// </summary>
        /// <param name="left">Левый shot snapshot.</param>
        /// <param name="right">Правый shot snapshot.</param>
        public static bool operator ==(EnemyRangedShotSnapshot left, EnemyRangedShotSnapshot right)
            => left.Equals(right);

        /// <summary>
        /// Сравнивает value ranged shot snapshot.
        /// </summary>
        /// <param name="left">Левый shot snapshot.</param>
        /// <param name="right">Правый shot snapshot.</param>
        public static bool operator !=(EnemyRangedShotSnapshot left, EnemyRangedShotSnapshot right)
            => !left.Equals(right);
    }
}
