/*
 * Two shapes of the same seven combat counters. RunCombatStatisticsSaveData stores the values as
 * given, with no checks. RunCombatStatisticsSaveDocument rejects negative defeat counts and
 * negative, NaN or infinite damage totals at construction. Its Empty value is what
 * RunCheckpointState's shorter CreateNextDocument overloads fall back to.
 */
using System;

namespace Raid.Application.Save
{
    /// <summary>
    /// No validation: any int or float, including negatives and NaN, is stored unchanged.
    /// </summary>
    public sealed class RunCombatStatisticsSaveData
    {
        public RunCombatStatisticsSaveData(
            int meleeDefeated,
            int rangedDefeated,
            int throwerDefeated,
            int bomberDefeated,
            int summonerDefeated,
            float damageDealt,
            float damageTaken)
        {
            MeleeDefeated = meleeDefeated;
            RangedDefeated = rangedDefeated;
            ThrowerDefeated = throwerDefeated;
            BomberDefeated = bomberDefeated;
            SummonerDefeated = summonerDefeated;
            DamageDealt = damageDealt;
            DamageTaken = damageTaken;
        }

        public int MeleeDefeated { get; }

        public int RangedDefeated { get; }

        public int ThrowerDefeated { get; }

        public int BomberDefeated { get; }

        public int SummonerDefeated { get; }

        public float DamageDealt { get; }

        public float DamageTaken { get; }
    }

    public sealed class RunCombatStatisticsSaveDocument
    {
        public RunCombatStatisticsSaveDocument(
            int meleeDefeated,
            int rangedDefeated,
            int throwerDefeated,
            int bomberDefeated,
            int summonerDefeated,
            float damageDealt,
            float damageTaken)
        {
            // Checks run in parameter order, so the first bad argument is the one named in the
            // exception.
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
        }

        /// <summary>
        /// Builds a new instance on each read; the all-zero values pass every check.
        /// </summary>
        public static RunCombatStatisticsSaveDocument Empty
        {
            get { return new RunCombatStatisticsSaveDocument(0, 0, 0, 0, 0, 0f, 0f); }
        }

        public int MeleeDefeated { get; }

        public int RangedDefeated { get; }

        public int ThrowerDefeated { get; }

        public int BomberDefeated { get; }

        public int SummonerDefeated { get; }

        public float DamageDealt { get; }

        public float DamageTaken { get; }

        private static void EnsureNonNegative(int value, string parameterName)
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение не может быть отрицательным.");
            }
        }

        /// <summary>
        /// NaN needs its own test because NaN &lt; 0f is false; without it, NaN, like positive
        /// infinity, would pass the sign check.
        /// </summary>
        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
            }
        }
    }
}
