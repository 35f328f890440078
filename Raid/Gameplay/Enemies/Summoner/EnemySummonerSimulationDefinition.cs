/*
 * Bundles a summoner's AI and weapon definitions under the Summoner simulation kind. It rejects
 * either one if it is uninitialized, so the builder and controller downstream only receive
 * initialized pairs.
 */
using System;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Weapons.EnemySummoner;

namespace Raid.Gameplay.Enemies.Summoner
{
    public sealed class EnemySummonerSimulationDefinition : EnemySimulationDefinition
    {
        public EnemySummonerSimulationDefinition(
            EnemySummonerAiDefinition ai,
            EnemySummonerWeaponDefinition weapon)
            : base(EnemySimulationKind.Summoner)
        {
            if (!ai.IsInitialized)
            {
                throw new ArgumentException("Summoner AI definition должен быть инициализирован.", "ai");
            }

            if (!weapon.IsInitialized)
            {
                throw new ArgumentException("Summoner weapon definition должен быть инициализирован.", "weapon");
            }

            // Stored as given; SummonerEnemyEntityBuilder reads both each time it creates a
            // controller.
            Ai = ai;
            Weapon = weapon;
        }

        public EnemySummonerAiDefinition Ai
        {
            get;
        }

        public EnemySummonerWeaponDefinition Weapon
        {
            get;
        }
    }
}
