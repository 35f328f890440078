/*
 * Holds one run's combat statistics as an immutable value: a count of defeated enemies for each of
 * five enemy kinds, plus damage dealt and damage taken. The constructor rejects negative counts
 * and any damage that is negative, NaN or infinite. TotalDefeated sums the five counts, and
 * GetDefeatedCount returns one count chosen by enemy kind.
 */
using System;
using Raid.Gameplay.Enemies.Composition;

namespace Raid.Gameplay.Statistics
{
    /// <summary>
    /// Immutable-срез статистики одной вылазки (не включая идолов и peak wave).
    /// </summary>
    public readonly struct RunCombatStatisticsSnapshot
    {
        /// <summary>
        /// This stays false for default(RunCombatStatisticsSnapshot), because a struct's default
        /// value skips the constructor. Every constructed value sets it to true, Empty included, so
        /// callers can tell a real all-zero snapshot from an unset one.
        /// </summary>
        private readonly bool _isInitialized;

        public RunCombatStatisticsSnapshot(
            int meleeDefeated,
            int rangedDefeated,
            int throwerDefeated,
            int bomberDefeated,
            int summonerDefeated,
            float damageDealt,
            float damageTaken)
        {
            // All seven arguments are checked before any property is assigned. The first bad
            // argument throws ArgumentOutOfRangeException naming that parameter.
            EnsureNonNegative(meleeDefeated, nameof(meleeDefeated));
            EnsureNonNegative(rangedDefeated, nameof(rangedDefeated));
            EnsureNonNegative(throwerDefeated, nameof(throwerDefeated));
            EnsureNonNegative(bomberDefeated, nameof(bomberDefeated));
            EnsureNonNegative(summonerDefeated, nameof(summonerDefeated));
            EnsureNonNegativeFinite(damageDealt, nameof(damageDealt));
            EnsureNonNegativeFinite(damageTaken, nameof(damageTaken));

            MeleeDefeated = meleeDefeated;
            RangedDefeated = rangedDefeated;
            ThrowerDefeated = throwerDefeated;
            BomberDefeated = bomberDefeated;
            SummonerDefeated = summonerDefeated;
            DamageDealt = damageDealt;
            DamageTaken = damageTaken;
            _isInitialized = true;
        }

        /// <summary>
        /// Each access builds a new value through the constructor, so unlike default it reports
        /// IsInitialized as true.
        /// </summary>
        public static RunCombatStatisticsSnapshot Empty
            => new RunCombatStatisticsSnapshot(0, 0, 0, 0, 0, 0f, 0f);

        public bool IsInitialized => _isInitialized;
        public int MeleeDefeated { get; }
        public int RangedDefeated { get; }
        public int ThrowerDefeated { get; }
        public int BomberDefeated { get; }
        public int SummonerDefeated { get; }
        public float DamageDealt { get; }
        public float DamageTaken { get; }

        public int TotalDefeated
        {
            get
            {
                // checked makes a sum beyond int.MaxValue throw OverflowException instead of
                // wrapping to a negative total. For example, int.MaxValue melee plus 1 ranged
                // throws.
                checked
                {
                    return MeleeDefeated +
                           RangedDefeated +
                           ThrowerDefeated +
                           BomberDefeated +
                           SummonerDefeated;
                }
            }
        }

        public int GetDefeatedCount(EnemySimulationKind simulationKind)
        {
            switch (simulationKind)
            {
                case EnemySimulationKind.Melee:
                    return MeleeDefeated;
                case EnemySimulationKind.Ranged:
                    return RangedDefeated;
                case EnemySimulationKind.Thrower:
                    return ThrowerDefeated;
                case EnemySimulationKind.Bomber:
                    return BomberDefeated;
                case EnemySimulationKind.Summoner:
                    return SummonerDefeated;
                // Any value outside the five handled kinds throws, including an integer cast to
                // EnemySimulationKind that names no member.
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(simulationKind),
                        simulationKind,
                        "Тип enemy simulation не поддерживается.");
            }
        }

        private static void EnsureNonNegative(int value, string parameterName)
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение не может быть отрицательным.");
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            // NaN fails every comparison, so value < 0f alone would let it through. That is why
            // NaN and infinity are tested explicitly.
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
            }
        }
    }
}
