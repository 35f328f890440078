using Raid.Content.Gameplay.Effects;
using UnityEngine;

namespace Raid.Content.Gameplay.ExplosiveBarrels
{
    /// <summary>
    /// Authoring data for an explosive barrel: blast damage, knockback, radius, fuse and the
    /// optional effect the blast applies.
    /// </summary>
    [CreateAssetMenu(
        fileName = "ExplosiveBarrelSettings",
        menuName = "Raid/Gameplay/Explosive Barrel Settings")]
    public sealed class ExplosiveBarrelSettingsSO : ScriptableObject
    {
        [SerializeField]
        [Min(0.01f)]
        private float _outgoingDamage = 10f;

        [SerializeField]
        [Min(0f)]
        private float _baseKnockbackVelocity = 8f;

        [SerializeField]
        [Min(0.01f)]
        private float _radius = 2f;

        [SerializeField]
        [Min(0.01f)]
        private float _fuseDuration = 1f;

        /// <summary>
        /// Optional; null means the blast applies no effect.
        /// </summary>
        [SerializeField] private CreatureEffectDefinitionSO _appliedEffect;

        public float OutgoingDamage => _outgoingDamage;

        public float BaseKnockbackVelocity => _baseKnockbackVelocity;

        public float Radius => _radius;

        /// <summary>
        /// Gets the delay in seconds between the trigger and the blast.
        /// </summary>
        public float FuseDuration => _fuseDuration;

        public CreatureEffectDefinitionSO AppliedEffect => _appliedEffect;
    }
}
