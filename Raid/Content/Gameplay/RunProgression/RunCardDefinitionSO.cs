using System;
using System.Collections.Generic;
using Raid.Content.Gameplay.Effects;
using UnityEngine;

namespace Raid.Content.Gameplay.RunProgression
{
    /// <summary>
    /// Authoring data for one run card: its id, role and offer weight, what it changes (stat
    /// modifiers, named parameters, creature effects) and how the card is shown.
    /// </summary>
    [CreateAssetMenu(
        fileName = "RunCard",
        menuName = "Raid/Gameplay/Run Card")]
    public sealed class RunCardDefinitionSO : ScriptableObject
    {
        /// <summary>
        /// One named number a card rule reads, e.g. an extra projectile count.
        /// </summary>
        [Serializable]
        public sealed class ParameterAuthoring
        {
            [SerializeField] private string _parameterId = string.Empty;
            [SerializeField] private float _value;

            public string ParameterId => _parameterId;

            public float Value => _value;
        }

        [Header("Identity")]
        [SerializeField] private string _cardId = string.Empty;
        [SerializeField] private RunCardTypeAuthoring _type;

        [SerializeField]
        [Min(0f)]
        private float _selectionWeight = 1f;

        [Header("Effect")]
        [SerializeField]
        private CreatureStatModifierAuthoring[] _statModifiers = Array.Empty<CreatureStatModifierAuthoring>();

        [SerializeField]
        private ParameterAuthoring[] _parameters = Array.Empty<ParameterAuthoring>();

        [SerializeField]
        private CreatureEffectDefinitionSO[] _effects = Array.Empty<CreatureEffectDefinitionSO>();

        [Header("Presentation")]
        [SerializeField] private Sprite _sprite;
        [SerializeField] private string _titleLocalizationKey = string.Empty;
        [SerializeField] private string _descriptionLocalizationKey = string.Empty;

        public string CardId => _cardId;

        public RunCardTypeAuthoring Type => _type;

        /// <summary>
        /// Gets the relative chance of the card among the offered ones.
        /// </summary>
        public float SelectionWeight => _selectionWeight;

        public IReadOnlyList<CreatureStatModifierAuthoring> StatModifiers => _statModifiers;

        public IReadOnlyList<ParameterAuthoring> Parameters => _parameters;

        /// <summary>
        /// Gets the creature effects the card grants; the runtime card keeps only their ids.
        /// </summary>
        public IReadOnlyList<CreatureEffectDefinitionSO> Effects => _effects;

        public Sprite Sprite => _sprite;

        public string TitleLocalizationKey => _titleLocalizationKey;

        public string DescriptionLocalizationKey => _descriptionLocalizationKey;
    }
}
