/*
 * Tracks one run's combat statistics: how many enemies of each simulation kind were defeated, plus
 * running totals of damage dealt and taken. The record methods update these fields,
 * CaptureSnapshot copies all seven into a RunCombatStatisticsSnapshot, and Restore writes such a
 * snapshot back. Both damage totals go through AddDamage, which throws before the field is
 * assigned, so a rejected call leaves the totals unchanged.
 */
using System;
using Raid.Gameplay.Enemies.Composition;

namespace Raid.Gameplay.Statistics
{
    public sealed class RunCombatStatisticsState
    {
        private int _meleeDefeated;
        private int _rangedDefeated;
        private int _throwerDefeated;
        private int _bomberDefeated;
        private int _summonerDefeated;
        private float _damageDealt;
        private float _damageTaken;

        public void RecordEnemyDefeated(EnemySimulationKind simulationKind)
        {
            // An unlisted kind throws instead of being ignored, so a new enum member needs its own
            // case and counter here.
            switch (simulationKind)
            {
                case EnemySimulationKind.Melee:
                    // The checked addition throws OverflowException at int.MaxValue rather than
                    // wrapping to a negative count.
                    _meleeDefeated = checked(_meleeDefeated + 1);
                    break;
                case EnemySimulationKind.Ranged:
                    _rangedDefeated = checked(_rangedDefeated + 1);
                    break;
                case EnemySimulationKind.Thrower:
                    _throwerDefeated = checked(_throwerDefeated + 1);
                    break;
                case EnemySimulationKind.Bomber:
                    _bomberDefeated = checked(_bomberDefeated + 1);
                    break;
                case EnemySimulationKind.Summoner:
                    _summonerDefeated = checked(_summonerDefeated + 1);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(simulationKind),
                        simulationKind,
                        "Тип enemy simulation не поддерживается.");
            }
        }

        public void RecordDamageDealt(float damage)
        {
            _damageDealt = AddDamage(_damageDealt, damage, nameof(damage));
        }

        public void RecordDamageTaken(float damage)
        {
            _damageTaken = AddDamage(_damageTaken, damage, nameof(damage));
        }

        public RunCombatStatisticsSnapshot CaptureSnapshot()
        {
            return new RunCombatStatisticsSnapshot(
                _meleeDefeated,
                _rangedDefeated,
                _throwerDefeated,
                _bomberDefeated,
                _summonerDefeated,
                _damageDealt,
                _damageTaken);
        }

        public void Restore(RunCombatStatisticsSnapshot snapshot)
        {
            // The check runs before any field is assigned, so a rejected snapshot leaves the
            // current counts intact; the values themselves are copied without validation.
            if (!snapshot.IsInitialized)
            {
                throw new ArgumentException(
                    "Снимок статистики должен быть инициализирован.",
                    nameof(snapshot));
            }

            _meleeDefeated = snapshot.MeleeDefeated;
            _rangedDefeated = snapshot.RangedDefeated;
            _throwerDefeated = snapshot.ThrowerDefeated;
            _bomberDefeated = snapshot.BomberDefeated;
            _summonerDefeated = snapshot.SummonerDefeated;
            _damageDealt = snapshot.DamageDealt;
            _damageTaken = snapshot.DamageTaken;
        }

        private static float AddDamage(
            float current,
            float delta,
            string parameterName)
        {
            // Zero is accepted and leaves the total unchanged.
            if (float.IsNaN(delta)
                || float.IsInfinity(delta)
                || delta < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    delta,
                    "Урон должен быть конечным и неотрицательным.");
            }

            // Float precision can absorb small hits: at a total of 1e8 the spacing between floats
            // is 8, so adding 1 returns 1e8.
            float result = current + delta;
            // Finite inputs can still overflow, for example 3e38 + 1e38 gives infinity, which is
            // rejected here.
            if (float.IsNaN(result) || float.IsInfinity(result))
            {
                throw new InvalidOperationException(
                    "Накопленный урон вышел за допустимый диапазон.");
            }

            return result;
        }
    }
}
