using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    /// <summary>Immutable policy data for an enemy composed from reusable simulation cores.</summary>
    [CreateAssetMenu(fileName = "EnemyMeleeSimulationDefinition", menuName = "Raid/Gameplay/Enemy Melee Simulation Definition")]
    public sealed class EnemyMeleeSimulationDefinitionSO : EnemySimulationDefinitionSO
    {
        /// <summary>
        /// The initializers give a newly created asset valid defaults before the first validation.
        /// </summary>
        [SerializeField] private EnemyMeleeAiSettings _ai = EnemyMeleeAiSettings.CreateDefault();
        [SerializeField] private EnemyMeleeWeaponSettings _weapon = EnemyMeleeWeaponSettings.CreateDefault();

        /// <summary>Movement, aggro, patrol, and idle budget owned by this enemy role definition.</summary>
        public EnemyMeleeAiSettings Ai => _ai;

        /// <summary>Bounds and timing for the role's tick-owned melee simulation.</summary>
        public EnemyMeleeWeaponSettings Weapon => _weapon;

        /// <summary>
        /// Each settings object is replaced if null before its Normalize call, so validation never
        /// dereferences a missing sub-object.
        /// </summary>
        private void OnValidate()
        {
            if (_ai == null)
            {
                _ai = EnemyMeleeAiSettings.CreateDefault();
            }

            // AI settings are repaired on every validation, which also clamps any pre-existing
            // out-of-range data.
            _ai.Normalize();

            if (_weapon == null)
            {
                _weapon = EnemyMeleeWeaponSettings.CreateDefault();
            }

            _weapon.Normalize();
        }
    }
}
