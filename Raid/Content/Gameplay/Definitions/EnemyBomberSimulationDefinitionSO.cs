using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    /// <summary>
    /// Authoring data for bomber behaviour and the bomb/explosion it releases.
    /// Extends the base simulation identity so it can be used as a capability provider by enemy factories.
    /// </summary>
    [CreateAssetMenu(
        fileName = "EnemyBomberSimulationDefinition",
        menuName = "Raid/Gameplay/Enemy Bomber Simulation Definition")]
    public sealed class EnemyBomberSimulationDefinitionSO : EnemySimulationDefinitionSO
    {
        [SerializeField]
        private EnemyRangedAiSettings _ai = EnemyRangedAiSettings.CreateDefault();

        [SerializeField]
        private EnemyBomberWeaponSettings _weapon = EnemyBomberWeaponSettings.CreateDefault();

        /// <summary>
        /// Bomber behaviour thresholds.
        /// </summary>
        public EnemyRangedAiSettings Ai => _ai;

        /// <summary>
        /// Bomb throw timing, projectile arc, fuse, and explosion authoring.
        /// </summary>
        public EnemyBomberWeaponSettings Weapon => _weapon;

        /// <summary>
        /// Unity calls this when the asset is loaded or edited in the editor. It restores null
        /// nested settings and brings every field back into range.
        /// </summary>
        private void OnValidate()
        {
            if (_ai == null)
            {
                _ai = EnemyRangedAiSettings.CreateDefault();
            }

            // Runs after the null check, because normalizing needs an instance.
            _ai.Normalize();

            if (_weapon == null)
            {
                _weapon = EnemyBomberWeaponSettings.CreateDefault();
            }

            _weapon.Normalize();
        }
    }
}
