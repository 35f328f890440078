using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    /// <summary>Immutable policy data for a simulation-only ranged enemy composed from reusable cores.</summary>
    [CreateAssetMenu(
        fileName = "EnemyRangedSimulationDefinition",
        menuName = "Raid/Gameplay/Enemy Ranged Simulation Definition")]
    public sealed class EnemyRangedSimulationDefinitionSO : EnemySimulationDefinitionSO
    {
        /// <summary>
        /// The initializers give a new asset valid AI and weapon defaults before any validation
        /// runs.
        /// </summary>
        [SerializeField] private EnemyRangedAiSettings _ai = EnemyRangedAiSettings.CreateDefault();
        [SerializeField] private EnemyRangedWeaponSettings _weapon = EnemyRangedWeaponSettings.CreateDefault();

        /// <summary>Movement, spacing, patrol, and reload budget owned by this enemy role definition.</summary>
        public EnemyRangedAiSettings Ai => _ai;

        /// <summary>Muzzle-range and cooldown budget owned by this enemy role definition.</summary>
        public EnemyRangedWeaponSettings Weapon => _weapon;

        /// <summary>
        /// A null settings object is recreated before its Normalize call, so editor validation
        /// never dereferences a missing sub-object.
        /// </summary>
        private void OnValidate()
        {
            if (_ai == null)
            {
                _ai = EnemyRangedAiSettings.CreateDefault();
            }

            // Repairing here also cleans out-of-range values already stored in the asset.
            _ai.Normalize();

            if (_weapon == null)
            {
                _weapon = EnemyRangedWeaponSettings.CreateDefault();
            }

            _weapon.Normalize();
        }
    }
}
