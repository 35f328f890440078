/*
 * Holds the values that a read-only run overview screen displays. The struct carries the player's
 * stats and the class combines a run progression snapshot, the active meta card ids and the meta
 * skill point usage. Both constructors check every argument before storing anything, so a
 * constructed instance only holds values that passed those checks, and no property has a setter.
 * The class keeps its own copy of the card id array and exposes it only through a count and an
 * indexed getter, so the caller's array cannot change a built snapshot.
 */
using System;
using Raid.Core.MetaProgression;
using Raid.Gameplay.RunProgression;

namespace Raid.UI.RunOverview
{
    /// <summary>
    /// Только показанные параметры игрока.
    /// </summary>
    public readonly struct RunOverviewPlayerStatsSnapshot
    {
        /// <summary>
        /// Every argument is checked before any property is assigned, so a throw leaves no
        /// half-filled value. These checks run only through this constructor;
        /// default(RunOverviewPlayerStatsSnapshot) skips them and holds zero in every property.
        /// </summary>
        public RunOverviewPlayerStatsSnapshot(
            float currentHealth,
            float maxHealth,
            float primaryDamage,
            float primaryHealthCost,
            float laserDamagePerTick,
            float laserHealthCostPerTick,
            float laserRange,
            float dodgeChance,
            float damageTakenMultiplier,
            float invulnerabilityDuration)
        {
            EnsureNonNegativeFinite(currentHealth, nameof(currentHealth));
            EnsurePositiveFinite(maxHealth, nameof(maxHealth));
            // Both values have already passed the finite checks, so this compares real numbers.
            // Equality is allowed: 100 of 100 passes, while 101 of 100 throws.
            if (currentHealth > maxHealth)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(currentHealth),
                    currentHealth,
                    "Текущее здоровье не должно превышать максимальное.");
            }
            EnsureNonNegativeFinite(primaryDamage, nameof(primaryDamage));
            EnsureNonNegativeFinite(primaryHealthCost, nameof(primaryHealthCost));
            EnsureNonNegativeFinite(laserDamagePerTick, nameof(laserDamagePerTick));
            EnsureNonNegativeFinite(laserHealthCostPerTick, nameof(laserHealthCostPerTick));
            // Range must be above zero, while the damage and health cost values above may be
            // exactly zero.
            EnsurePositiveFinite(laserRange, nameof(laserRange));
            // Dodge chance is a fraction: 0.25 passes, but 25 throws.
            EnsureUnitInterval(dodgeChance, nameof(dodgeChance));
            EnsureNonNegativeFinite(damageTakenMultiplier, nameof(damageTakenMultiplier));
            EnsureNonNegativeFinite(invulnerabilityDuration, nameof(invulnerabilityDuration));

            CurrentHealth = currentHealth;
            MaxHealth = maxHealth;
            PrimaryDamage = primaryDamage;
            PrimaryHealthCost = primaryHealthCost;
            LaserDamagePerTick = laserDamagePerTick;
            LaserHealthCostPerTick = laserHealthCostPerTick;
            LaserRange = laserRange;
            DodgeChance = dodgeChance;
            DamageTakenMultiplier = damageTakenMultiplier;
            InvulnerabilityDuration = invulnerabilityDuration;
        }

        public float CurrentHealth { get; }
        public float MaxHealth { get; }
        public float PrimaryDamage { get; }
        public float PrimaryHealthCost { get; }
        public float LaserDamagePerTick { get; }
        public float LaserHealthCostPerTick { get; }
        public float LaserRange { get; }
        public float DodgeChance { get; }
        public float DamageTakenMultiplier { get; }
        public float InvulnerabilityDuration { get; }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            // The IsFinite test is needed because every comparison with NaN is false, so NaN would
            // pass `value <= 0f` on its own.
            if (!IsFinite(value) || value <= 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName, value, "Значение должно быть конечным и положительным.");
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName, value, "Значение должно быть конечным и неотрицательным.");
            }
        }

        private static void EnsureUnitInterval(float value, string parameterName)
        {
            if (!IsFinite(value) || value < 0f || value > 1f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName, value, "Значение должно находиться в диапазоне [0, 1].");
            }
        }

        private static bool IsFinite(float value)
        {
            // IsInfinity covers both positive and negative infinity.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    /// <summary>
    /// Неизменяемый снимок read-only экрана RUN: активные слоты и
    /// frozen-capacity навыков.
    /// </summary>
    public sealed class RunOverviewSnapshot
    {
        /// <summary>
        /// The slot count comes from RunCardSlotRules, so changing that rule also changes what this
        /// constructor accepts.
        /// </summary>
        private const int RequiredSlotCount = RunCardSlotRules.SlotCount;

        private readonly MetaCardId[] _activeMetaCardIds;

        public RunOverviewSnapshot(
            PlayerRunProgressionSnapshot runProgression,
            MetaCardId[] activeMetaCardIds,
            int usedMetaSkillPoints,
            int metaSkillCapacity,
            RunOverviewPlayerStatsSnapshot playerStats)
        {
            // The progression snapshot must report exactly the rule's slot count, neither fewer
            // nor more.
            if (runProgression.SlotCount != RequiredSlotCount)
            {
                throw new ArgumentException(
                    $"Run Progression snapshot должен содержать {RequiredSlotCount} слотов.",
                    nameof(runProgression));
            }

            if (activeMetaCardIds == null)
            {
                throw new ArgumentNullException(nameof(activeMetaCardIds));
            }

            if (usedMetaSkillPoints < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(usedMetaSkillPoints));
            }

            if (metaSkillCapacity < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(metaSkillCapacity));
            }

            // For example, 3 used of 5 passes, 0 used of 0 passes, and 6 used of 5 throws.
            if (usedMetaSkillPoints > metaSkillCapacity)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(usedMetaSkillPoints),
                    usedMetaSkillPoints,
                    "Использованные Meta Skill Points не должны превышать capacity.");
            }

            // The loop fills a new array, so later writes to the caller's array do not reach this
            // snapshot. An empty array is accepted and gives ActiveMetaCardCount 0.
            _activeMetaCardIds = new MetaCardId[activeMetaCardIds.Length];

            for (var index = 0; index < activeMetaCardIds.Length; index++)
            {
                var metaCardId = activeMetaCardIds[index];
                // One uninitialized id rejects the whole array, and the constructor throws before
                // any property is set.
                if (!metaCardId.IsInitialized)
                {
                    throw new ArgumentException(
                        "Active Meta Card Id должен быть инициализирован.",
                        nameof(activeMetaCardIds));
                }

                _activeMetaCardIds[index] = metaCardId;
            }

            RunProgression = runProgression;
            UsedMetaSkillPoints = usedMetaSkillPoints;
            MetaSkillCapacity = metaSkillCapacity;
            PlayerStats = playerStats;
        }

        public PlayerRunProgressionSnapshot RunProgression { get; }
        public int ActiveMetaCardCount => _activeMetaCardIds.Length;
        public int UsedMetaSkillPoints { get; }
        public int MetaSkillCapacity { get; }
        public RunOverviewPlayerStatsSnapshot PlayerStats { get; }

        public MetaCardId GetActiveMetaCardAt(int index)
        {
            // The unsigned cast catches negative indexes in the same test: -1 becomes 4294967295,
            // which exceeds any array length.
            if ((uint)index >= (uint)_activeMetaCardIds.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _activeMetaCardIds[index];
        }
    }
}
