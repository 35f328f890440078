/*
 * Decides whether a Meta card may be unlocked, activated or deactivated, and whether a pair of
 * unlocked and active lists is consistent. Rule breaks come back as a MetaCardLoadoutFailure value
 * rather than an exception. Card data comes from the catalog. The Skill Point budget compares the
 * summed SkillPointCost of the active cards with BaseSkillCapacity plus the SkillCapacity total
 * that the evaluator computes over the same active list. Nothing is kept between calls, so callers
 * pass the current unlocked and active lists every time.
 */
using System;
using System.Collections.Generic;
using Raid.Core.MetaProgression;

namespace Raid.Gameplay.MetaProgression
{
    /// <summary>
    /// Чистые правила разблокировки, активации и бюджета Skill Points.
    /// Класс не знает о UI и сохранениях: orchestration-слой должен проверить
    /// операцию здесь и только затем менять профиль/сохранение.
    /// </summary>
    public sealed class MetaCardLoadoutRules
    {
        public MetaCardLoadoutRules(
            MetaCardCatalog catalog,
            MetaCardProgressionEvaluator evaluator)
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _evaluator = evaluator
                ?? throw new ArgumentNullException(nameof(evaluator));
        }

        /// <summary>
        /// Checks run in a fixed order and the first one that fails is returned: unknown card,
        /// already unlocked, locked prerequisite, then experience. A card whose prerequisite is
        /// unlocked but inactive can still be unlocked. A balance exactly equal to
        /// UnlockExperienceCost passes.
        /// </summary>
        public MetaCardLoadoutFailure GetUnlockFailure(
            MetaCardId cardId,
            long experienceBalance,
            IReadOnlyList<MetaCardId> unlockedCardIds)
        {
            if (!_catalog.TryGet(cardId, out MetaCardDefinition card))
                return MetaCardLoadoutFailure.UnknownCard;

            if (Contains(unlockedCardIds, cardId))
                return MetaCardLoadoutFailure.AlreadyUnlocked;

            if (card.PrerequisiteCardId.HasValue
                && !Contains(unlockedCardIds, card.PrerequisiteCardId.Value))
                return MetaCardLoadoutFailure.PrerequisiteLocked;

            if (experienceBalance < card.UnlockExperienceCost)
                return MetaCardLoadoutFailure.InsufficientExperience;

            return MetaCardLoadoutFailure.None;
        }

        /// <summary>
        /// Returns the first failure in this order: unknown, not unlocked, permanent capacity card,
        /// already active, inactive prerequisite, budget. Example: base 5 plus a SkillCapacity
        /// bonus of 1 gives 6. Two active cards costing 2 each use 4, so a candidate costing 3
        /// reaches 7 and fails, while one costing 2 reaches exactly 6 and passes.
        /// </summary>
        public MetaCardLoadoutFailure GetActivateFailure(
            MetaCardId cardId,
            IReadOnlyList<MetaCardId> unlockedCardIds,
            IReadOnlyList<MetaCardId> activeCardIds)
        {
            if (!_catalog.TryGet(cardId, out MetaCardDefinition card))
                return MetaCardLoadoutFailure.UnknownCard;

            if (!Contains(unlockedCardIds, cardId))
                return MetaCardLoadoutFailure.NotUnlocked;

            // Capacity-branch cards cannot be toggled here; instead, ValidateState requires every
            // unlocked one to be in the active list.
            if (card.Branch == MetaCardBranch.SkillCapacity)
                return MetaCardLoadoutFailure.PermanentCard;

            if (Contains(activeCardIds, cardId))
                return MetaCardLoadoutFailure.AlreadyActive;

            if (card.PrerequisiteCardId.HasValue
                && !Contains(activeCardIds, card.PrerequisiteCardId.Value))
                return MetaCardLoadoutFailure.PrerequisiteInactive;

            // Capacity is measured on the active list without the candidate.
            int usedPoints = GetUsedSkillPoints(activeCardIds);
            int capacity = GetSkillCapacity(activeCardIds);
            // checked turns an int overflow of the sum into OverflowException rather than a
            // wrapped value that could pass the comparison.
            if (checked(usedPoints + card.SkillPointCost) > capacity)
                return MetaCardLoadoutFailure.InsufficientSkillCapacity;

            return MetaCardLoadoutFailure.None;
        }

        /// <summary>
        /// Deactivation is refused while any active card names this card as its prerequisite, so
        /// switching cards off through this check never leaves an active card with an inactive
        /// prerequisite. Unknown is tested before NotActive, and capacity cards are refused as
        /// permanent.
        /// </summary>
        public MetaCardLoadoutFailure GetDeactivateFailure(
            MetaCardId cardId,
            IReadOnlyList<MetaCardId> activeCardIds)
        {
            if (!_catalog.TryGet(cardId, out MetaCardDefinition card))
                return MetaCardLoadoutFailure.UnknownCard;

            if (!Contains(activeCardIds, cardId))
                return MetaCardLoadoutFailure.NotActive;

            if (card.Branch == MetaCardBranch.SkillCapacity)
                return MetaCardLoadoutFailure.PermanentCard;

            for (int i = 0; i < activeCardIds.Count; i++)
            {
                MetaCardId activeCardId = activeCardIds[i];
                MetaCardDefinition activeCard = _catalog.Get(activeCardId);
                if (activeCard.PrerequisiteCardId.HasValue
                    && activeCard.PrerequisiteCardId.Value == cardId)
                    return MetaCardLoadoutFailure.DependentCardActive;
            }

            return MetaCardLoadoutFailure.None;
        }

        /// <summary>
        /// Capacity is BaseSkillCapacity plus the summed SkillCapacity modifier of the given cards,
        /// or the base alone when no card carries it. The float total must lie within 0.0001 of a
        /// whole number: a total of 2.99999 becomes 3 and gives 8, while 2.5 throws. A negative
        /// total lowers capacity below 5. Evaluate itself throws for duplicate ids, uninitialized
        /// ids and ids missing from the catalog.
        /// </summary>
        public int GetSkillCapacity(IReadOnlyList<MetaCardId> activeCardIds)
        {
            if (activeCardIds == null)
                throw new ArgumentNullException(nameof(activeCardIds));

            MetaProgressionModifierSet modifiers =
                _evaluator.Evaluate(activeCardIds);
            float rawBonus = modifiers.GetValueOrDefault(
                MetaProgressionModifierId.SkillCapacity);
            float roundedBonus = (float)Math.Round(rawBonus);
            if (Math.Abs(rawBonus - roundedBonus) > 0.0001f)
                throw new InvalidOperationException(
                    "Skill Capacity modifier должен иметь целое итоговое значение.");

            return checked(BaseSkillCapacity + (int)roundedBonus);
        }

        /// <summary>
        /// Sums SkillPointCost over the list as given, so a repeated id is counted twice. An empty
        /// list costs 0, and checked makes overflow throw.
        /// </summary>
        public int GetUsedSkillPoints(IReadOnlyList<MetaCardId> activeCardIds)
        {
            if (activeCardIds == null)
                throw new ArgumentNullException(nameof(activeCardIds));

            int total = 0;
            for (int i = 0; i < activeCardIds.Count; i++)
            {
                MetaCardDefinition card = _catalog.Get(activeCardIds[i]);
                total = checked(total + card.SkillPointCost);
            }

            return total;
        }

        /// <summary>
        /// Returns the first failure in this order: unknown or duplicate unlocked ids; unknown,
        /// duplicate or not-unlocked active ids; unlocked cards with a locked prerequisite or an
        /// inactive capacity card; active cards with an inactive prerequisite; used points above
        /// capacity. The catalog checks run before any Get call on the same ids. The two sets are
        /// built first, so the later rules become set lookups.
        /// </summary>
        public MetaCardLoadoutFailure ValidateState(
            IReadOnlyList<MetaCardId> unlockedCardIds,
            IReadOnlyList<MetaCardId> activeCardIds)
        {
            if (unlockedCardIds == null)
                throw new ArgumentNullException(nameof(unlockedCardIds));
            if (activeCardIds == null)
                throw new ArgumentNullException(nameof(activeCardIds));

            HashSet<MetaCardId> unlockedSet = new HashSet<MetaCardId>();
            for (int i = 0; i < unlockedCardIds.Count; i++)
            {
                MetaCardId cardId = unlockedCardIds[i];
                if (!_catalog.TryGet(cardId, out _))
                    return MetaCardLoadoutFailure.UnknownCard;
                if (!unlockedSet.Add(cardId))
                    return MetaCardLoadoutFailure.DuplicateCard;
            }

            HashSet<MetaCardId> activeSet = new HashSet<MetaCardId>();
            for (int i = 0; i < activeCardIds.Count; i++)
            {
                MetaCardId cardId = activeCardIds[i];
                if (!_catalog.TryGet(cardId, out _))
                    return MetaCardLoadoutFailure.UnknownCard;
                if (!activeSet.Add(cardId))
                    return MetaCardLoadoutFailure.DuplicateCard;
                if (!unlockedSet.Contains(cardId))
                    return MetaCardLoadoutFailure.ActiveCardLocked;
            }

            for (int i = 0; i < unlockedCardIds.Count; i++)
            {
                MetaCardDefinition card = _catalog.Get(unlockedCardIds[i]);
                if (card.PrerequisiteCardId.HasValue
                    && !unlockedSet.Contains(card.PrerequisiteCardId.Value))
                    return MetaCardLoadoutFailure.PrerequisiteLocked;
                if (card.Branch == MetaCardBranch.SkillCapacity
                    && !activeSet.Contains(card.Id))
                    return MetaCardLoadoutFailure.CapacityCardInactive;
            }

            // Capacity-branch cards are skipped because they must be active whatever the state of
            // their prerequisite; for them, the prerequisite only has to be unlocked.
            for (int i = 0; i < activeCardIds.Count; i++)
            {
                MetaCardDefinition card = _catalog.Get(activeCardIds[i]);
                if (card.Branch != MetaCardBranch.SkillCapacity
                    && card.PrerequisiteCardId.HasValue
                    && !activeSet.Contains(card.PrerequisiteCardId.Value))
                    return MetaCardLoadoutFailure.PrerequisiteInactive;
            }

            int usedPoints = GetUsedSkillPoints(activeCardIds);
            int capacity = GetSkillCapacity(activeCardIds);
            // A state that uses exactly its capacity is valid; only an excess fails.
            if (usedPoints > capacity)
                return MetaCardLoadoutFailure.InsufficientSkillCapacity;

            return MetaCardLoadoutFailure.None;
        }

        /// <summary>
        /// Linear search. A null list counts as empty, so the unlock and deactivate checks treat it
        /// as holding no cards.
        /// </summary>
        private static bool Contains(
            IReadOnlyList<MetaCardId> ids,
            MetaCardId target)
        {
            if (ids == null)
                return false;

            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i] == target)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Capacity before any SkillCapacity bonus from active cards.
        /// </summary>
        public const int BaseSkillCapacity = 5;

        private readonly MetaCardCatalog _catalog;
        private readonly MetaCardProgressionEvaluator _evaluator;
    }
}
