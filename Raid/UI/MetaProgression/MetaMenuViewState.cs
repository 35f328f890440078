/*
 * Immutable view models for the meta-progression menu: a per-card state and a menu state that
 * holds the experience balance, the skill point usage and the cards indexed by id. Constructors
 * throw on invalid input rather than correcting it, so any instance that exists keeps these rules.
 */
using System;
using System.Collections.Generic;
using Raid.Core.MetaProgression;
using Raid.Gameplay.MetaProgression;

namespace Raid.UI.MetaProgression
{
    public readonly struct MetaCardNodeViewState
    {
        /// <summary>
        /// Rules: the id must be initialized, and an active card must also be unlocked.
        /// </summary>
        public MetaCardNodeViewState(
            MetaCardId id,
            bool isUnlocked,
            bool isActive,
            MetaCardLoadoutFailure unlockFailure,
            MetaCardLoadoutFailure toggleFailure)
        {
            if (!id.IsInitialized)
            {
                throw new ArgumentException(
                    "Meta Card Id должен быть инициализирован.",
                    nameof(id));
            }

            if (isActive && !isUnlocked)
            {
                throw new ArgumentException(
                    "Активная Meta-карточка должна быть открыта.",
                    nameof(isActive));
            }

            Id = id;
            IsUnlocked = isUnlocked;
            IsActive = isActive;
            UnlockFailure = unlockFailure;
            ToggleFailure = toggleFailure;
        }

        public MetaCardId Id { get; }
        public bool IsUnlocked { get; }
        public bool IsActive { get; }
        public MetaCardLoadoutFailure UnlockFailure { get; }
        public MetaCardLoadoutFailure ToggleFailure { get; }

        /// <summary>
        /// Example: a locked card whose UnlockFailure is None can be unlocked; once unlocked,
        /// CanUnlock is false whatever the failure value.
        /// </summary>
        public bool CanUnlock => !IsUnlocked && UnlockFailure == MetaCardLoadoutFailure.None;
        /// <summary>
        /// Toggling needs an unlocked card and no toggle failure.
        /// </summary>
        public bool CanToggle => IsUnlocked && ToggleFailure == MetaCardLoadoutFailure.None;
    }

    public sealed class MetaMenuViewState
    {
        private readonly Dictionary<MetaCardId, MetaCardNodeViewState> _cards;

        /// <summary>
        /// Rules: no negative values, used points at most the capacity, and a non-null card list.
        /// </summary>
        public MetaMenuViewState(
            long experienceBalance,
            int usedSkillPoints,
            int skillCapacity,
            IReadOnlyList<MetaCardNodeViewState> cards)
        {
            if (experienceBalance < 0L)
                throw new ArgumentOutOfRangeException(nameof(experienceBalance));

            if (usedSkillPoints < 0)
                throw new ArgumentOutOfRangeException(nameof(usedSkillPoints));

            if (skillCapacity < 0)
                throw new ArgumentOutOfRangeException(nameof(skillCapacity));

            if (usedSkillPoints > skillCapacity)
                throw new ArgumentException("Использованные Skill Points не могут превышать capacity.");

            if (cards is null)
                throw new ArgumentNullException(nameof(cards));

            ExperienceBalance = experienceBalance;
            UsedSkillPoints = usedSkillPoints;
            SkillCapacity = skillCapacity;

            // A repeated card id throws instead of overwriting, and cards are then reached only by
            // id through TryGetCard.
            _cards = new Dictionary<MetaCardId, MetaCardNodeViewState>(cards.Count);
            for (int index = 0; index < cards.Count; index++)
            {
                MetaCardNodeViewState card = cards[index];
                if (!_cards.TryAdd(card.Id, card))
                {
                    throw new ArgumentException(
                        $"Meta Card '{card.Id}' повторяется в UI state.",
                        nameof(cards));
                }
            }
        }

        public long ExperienceBalance { get; }
        public int UsedSkillPoints { get; }
        public int SkillCapacity { get; }

        /// <summary>
        /// Returns false with a default state for an id that is not in the menu.
        /// </summary>
        public bool TryGetCard(MetaCardId cardId, out MetaCardNodeViewState state)
            => _cards.TryGetValue(cardId, out state);
    }
}
