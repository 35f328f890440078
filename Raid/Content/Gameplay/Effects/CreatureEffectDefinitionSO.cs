using System;
using System.Collections.Generic;
using UnityEngine;

namespace Raid.Content.Gameplay.Effects
{
    /// <summary>
    /// Authoring data for one timed creature effect: its stable id, duration, stacking, stat
    /// modifiers and optional periodic damage.
    /// </summary>
    [CreateAssetMenu(
        fileName = "CreatureEffect",
        menuName = "Raid/Gameplay/Creature Effect")]
    public sealed class CreatureEffectDefinitionSO : ScriptableObject
    {
        /// <summary>
        /// A GUID string; saves and run cards refer to the effect by it, so it must not change
        /// once the effect ships.
        /// </summary>
        [Header("Identity")]
        [SerializeField] private string _effectId = string.Empty;

        [Header("Lifetime")]
        [SerializeField]
        [Min(0f)]
        private float _duration = 1f;

        [SerializeField]
        [Min(1)]
        private int _maximumStacks = 1;

        [SerializeField]
        private CreatureEffectStackingPolicyAuthoring _stackingPolicy;

        [SerializeField] private bool _resetOnSceneChange;

        [Header("Modifiers")]
        [SerializeField]
        private CreatureStatModifierAuthoring[] _modifiers = Array.Empty<CreatureStatModifierAuthoring>();

        [Header("Periodic Damage")]
        [SerializeField] private bool _hasPeriodicDamage;

        [SerializeField]
        [Min(0f)]
        private float _periodicDamagePerTick;

        [SerializeField]
        [Min(0f)]
        private float _periodicDamageInterval;

        /// <summary>
        /// Gets the effect id as authored (a GUID string).
        /// </summary>
        public string EffectId => _effectId;

        /// <summary>
        /// Gets the effect duration in seconds.
        /// </summary>
        public float Duration => _duration;

        public int MaximumStacks => _maximumStacks;

        public CreatureEffectStackingPolicyAuthoring StackingPolicy => _stackingPolicy;

        /// <summary>
        /// Gets whether the effect ends when the creature changes scene.
        /// </summary>
        public bool ResetOnSceneChange => _resetOnSceneChange;

        public IReadOnlyList<CreatureStatModifierAuthoring> Modifiers => _modifiers;

        /// <summary>
        /// When false, the per-tick damage and interval are ignored.
        /// </summary>
        public bool HasPeriodicDamage => _hasPeriodicDamage;

        public float PeriodicDamagePerTick => _periodicDamagePerTick;

        public float PeriodicDamageInterval => _periodicDamageInterval;
    }
}
