using System;
using System.Collections.Generic;
using UnityEngine;

namespace Raid.Content.Gameplay.MetaProgression
{
    /// <summary>
    /// Authoring data for one meta card: its place in the hierarchy (branch, tier, prerequisite),
    /// its costs, the durable modifiers it grants and how it is shown.
    /// </summary>
    [CreateAssetMenu(
        fileName = "MetaCard",
        menuName = "Raid/Gameplay/Meta Card")]
    public sealed class MetaCardDefinitionSO : ScriptableObject
    {
        /// <summary>
        /// One durable modifier the card grants while active.
        /// </summary>
        [Serializable]
        public sealed class ModifierAuthoring
        {
            [SerializeField] private MetaProgressionModifierIdAuthoring _modifierId;
            [SerializeField] private float _value;

            public MetaProgressionModifierIdAuthoring ModifierId => _modifierId;

            public float Value => _value;
        }

        [Header("Identity")]
        [SerializeField] private string _cardId = string.Empty;
        [SerializeField] private MetaCardBranchAuthoring _branch;

        [SerializeField]
        [Min(0)]
        private int _tier;

        /// <summary>
        /// Blank means the card has no prerequisite.
        /// </summary>
        [SerializeField] private string _prerequisiteCardId = string.Empty;

        [Header("Cost")]
        [SerializeField]
        [Min(0)]
        private long _unlockExperienceCost;

        [SerializeField]
        [Min(0)]
        private int _skillPointCost;

        [Header("Modifiers")]
        [SerializeField]
        private ModifierAuthoring[] _modifiers = Array.Empty<ModifierAuthoring>();

        [Header("Presentation")]
        [SerializeField] private Sprite _icon;
        [SerializeField] private string _titleLocalizationKey = string.Empty;
        [SerializeField] private string _descriptionLocalizationKey = string.Empty;

        public string CardId => _cardId;

        public MetaCardBranchAuthoring Branch => _branch;

        public int Tier => _tier;

        public string PrerequisiteCardId => _prerequisiteCardId;

        /// <summary>
        /// Gets the meta experience spent once to unlock the card.
        /// </summary>
        public long UnlockExperienceCost => _unlockExperienceCost;

        /// <summary>
        /// Gets the skill points the card takes while active.
        /// </summary>
        public int SkillPointCost => _skillPointCost;

        public IReadOnlyList<ModifierAuthoring> Modifiers => _modifiers;

        public Sprite Icon => _icon;

        public string TitleLocalizationKey => _titleLocalizationKey;

        public string DescriptionLocalizationKey => _descriptionLocalizationKey;
    }
}
