/*
 * Editor asset, created from the Raid/Gameplay menu, that bundles summoner AI and weapon settings
 * and repairs both whenever Unity validates it.
 */
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    [CreateAssetMenu(
        fileName = "EnemySummonerSimulationDefinition",
        menuName = "Raid/Gameplay/Enemy Summoner Simulation Definition")]
    public sealed class EnemySummonerSimulationDefinitionSO : EnemySimulationDefinitionSO
    {
        [SerializeField] private EnemySummonerAiSettings _ai = EnemySummonerAiSettings.CreateDefault();
        [SerializeField] private EnemySummonerWeaponSettings _weapon = EnemySummonerWeaponSettings.CreateDefault();

        public EnemySummonerAiSettings Ai => _ai;
        public EnemySummonerWeaponSettings Weapon => _weapon;

        /// <summary>
        /// Unity calls this in the editor after loading and after Inspector edits. A null block is
        /// recreated with defaults first, so Normalize never runs on null.
        /// </summary>
        private void OnValidate()
        {
            if (_ai == null)
            {
                _ai = EnemySummonerAiSettings.CreateDefault();
            }

            _ai.Normalize();

            if (_weapon == null)
            {
                _weapon = EnemySummonerWeaponSettings.CreateDefault();
            }

            _weapon.Normalize();
        }
    }
}
