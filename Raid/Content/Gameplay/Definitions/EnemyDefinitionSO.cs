/*
 * A serializable enemy asset that bundles movement, stats, a contact attack and an experience
 * reward, with each nested settings object starting from its enemy factory. OnValidate repairs the
 * asset in three steps: it clamps the reward, restores any missing nested object from the same
 * factory, and normalizes each object with enemy fallbacks.
 */
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    /// <summary>
    /// Authoring data for a selectable enemy prefab config.
    /// </summary>
    [CreateAssetMenu(
        fileName = "EnemyDefinition",
        menuName = "Raid/Gameplay/Enemy Definition")]
    public sealed class EnemyDefinitionSO : ScriptableObject
    {
        [SerializeField]
        private CreatureMovementSettings _movement = CreatureMovementSettings.CreateEnemyDefault();

        [SerializeField]
        private CreatureStatsSettings _stats = CreatureStatsSettings.CreateEnemyDefault();

        [SerializeField]
        private EnemyContactAttackSettings _contactAttack = EnemyContactAttackSettings.CreateDefault();

        [SerializeField]
        [Min(0)]
        private int _metaExperienceReward;

        /// <summary>
        /// Gets meta experience reward.
        /// </summary>
        public int MetaExperienceReward => _metaExperienceReward;

        /// <summary>
        /// Gets movement settings.
        /// </summary>
        public CreatureMovementSettings Movement => _movement;

        /// <summary>
        /// Gets stats settings.
        /// </summary>
        public CreatureStatsSettings Stats => _stats;

        /// <summary>
        /// Gets contact attack settings.
        /// </summary>
        public EnemyContactAttackSettings ContactAttack => _contactAttack;

        /// <summary>
        /// Unity calls OnValidate in the editor when the asset loads or an Inspector value changes.
        /// Each null check must come before its Normalize call, which would otherwise throw on a
        /// missing reference.
        /// </summary>
        private void OnValidate()
        {
            // Negative rewards become 0, because the Min attribute only limits Inspector input.
            _metaExperienceReward = Mathf.Max(0, _metaExperienceReward);

            if (_movement == null)
            {
                _movement = CreatureMovementSettings.CreateEnemyDefault();
            }

            _movement.NormalizeEnemyDefaults();

            if (_stats == null)
            {
                _stats = CreatureStatsSettings.CreateEnemyDefault();
            }

            _stats.NormalizeEnemyDefaults();

            if (_contactAttack == null)
            {
                _contactAttack = EnemyContactAttackSettings.CreateDefault();
            }

            _contactAttack.Normalize();
        }
    }
}
