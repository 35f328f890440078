/*
 * Editor asset, created from the Raid/Gameplay menu, that pairs ranged AI settings with thrower
 * weapon settings and normalizes both on validation.
 */
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    [CreateAssetMenu(
        fileName = "EnemyThrowerSimulationDefinition",
        menuName = "Raid/Gameplay/Enemy Thrower Simulation Definition")]
    public sealed class EnemyThrowerSimulationDefinitionSO : EnemySimulationDefinitionSO
    {
        [SerializeField] private EnemyRangedAiSettings _ai = EnemyRangedAiSettings.CreateDefault();
        [SerializeField] private EnemyThrowerWeaponSettings _weapon = EnemyThrowerWeaponSettings.CreateDefault();

        public EnemyRangedAiSettings Ai => _ai;
        public EnemyThrowerWeaponSettings Weapon => _weapon;

        /// <summary>
        /// Runs in the editor on load and after Inspector edits. Each null block is replaced by its
        /// CreateDefault instance before its Normalize call, AI first and then weapon.
        /// </summary>
        private void OnValidate()
        {
            if (_ai == null)
            {
                _ai = EnemyRangedAiSettings.CreateDefault();
            }

            _ai.Normalize();

            if (_weapon == null)
            {
                _weapon = EnemyThrowerWeaponSettings.CreateDefault();
            }

            _weapon.Normalize();
        }
    }
}
