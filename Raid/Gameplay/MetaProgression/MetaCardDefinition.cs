/*
 * Holds one card's authored data, namely its id, branch, tier, unlock experience cost, Skill Point
 * cost, optional prerequisite and modifier set. The constructor validates each value on its own
 * and throws on the first invalid one. Rules that span several cards, such as a prerequisite's
 * branch and tier, are checked by MetaCardCatalog.
 */
using System;
using Raid.Core.MetaProgression;

namespace Raid.Gameplay.MetaProgression
{
    /// <summary>
    /// Immutable authored definition of a Meta Progression Card.
    /// </summary>
    public sealed class MetaCardDefinition
    {
        public MetaCardDefinition(
            MetaCardId id,
            MetaCardBranch branch,
            int tier,
            long unlockExperienceCost,
            int skillPointCost,
            MetaCardId? prerequisiteCardId,
            MetaProgressionModifierSet modifiers)
        {
            if (!id.IsInitialized)
                throw new ArgumentException(
                    "Идентификатор Meta-карточки должен быть инициализирован.",
                    nameof(id));

            EnsureSupportedBranch(branch);

            // The range 1..4 matches the four tiers per branch that the catalog requires.
            if (tier < 1 || tier > 4)
                throw new ArgumentOutOfRangeException(
                    nameof(tier),
                    tier,
                    "Tier Meta-карточки должен находиться в диапазоне 1..4.");

            if (unlockExperienceCost < 0)
                throw new ArgumentOutOfRangeException(
                    nameof(unlockExperienceCost),
                    unlockExperienceCost,
                    "Стоимость открытия за XP не может быть отрицательной.");

            if (skillPointCost < 0)
                throw new ArgumentOutOfRangeException(
                    nameof(skillPointCost),
                    skillPointCost,
                    "Стоимость в Skill Points не может быть отрицательной.");

            // A null prerequisite means there is none; a present but uninitialized id is rejected,
            // so HasValue always implies an initialized id.
            if (prerequisiteCardId.HasValue &&
                !prerequisiteCardId.Value.IsInitialized)
                throw new ArgumentException(
                    "Prerequisite Card Id должен быть " +
                    "инициализирован или отсутствовать.",
                    nameof(prerequisiteCardId));

            Id = id;
            Branch = branch;
            Tier = tier;
            UnlockExperienceCost = unlockExperienceCost;
            SkillPointCost = skillPointCost;
            PrerequisiteCardId = prerequisiteCardId;
            // A null modifier set throws ArgumentNullException, so a constructed card always
            // carries a modifier set.
            Modifiers = modifiers ?? throw new ArgumentNullException(nameof(modifiers));
        }

        public MetaCardId Id { get; }

        public MetaCardBranch Branch { get; }

        public int Tier { get; }

        public long UnlockExperienceCost { get; }

        public int SkillPointCost { get; }

        public MetaCardId? PrerequisiteCardId { get; }

        public MetaProgressionModifierSet Modifiers { get; }

        private static void EnsureSupportedBranch(MetaCardBranch branch)
        {
            // Casting to uint makes negative enum values very large, so this one comparison
            // accepts only underlying values 0 through 4 and rejects values outside that range at
            // both ends.
            if ((uint)branch <= 4u)
                return;

            throw new ArgumentOutOfRangeException(
                nameof(branch),
                branch,
                "Ветка Meta-прогрессии не поддерживается.");
        }
    }
}
