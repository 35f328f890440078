/*
 * Stores one offer of one to four distinct card ids for a reward point, tagged with the reward
 * ordinal and reroll index that produced it. The constructor validates the ids and copies them in
 * their given order. Callers read them by position or test membership; the offer generator uses
 * membership to steer rerolls away from cards already shown.
 */
using System;
using System.Collections.Generic;

namespace Raid.Gameplay.RunProgression
{
    /// <summary>
    /// Предложение карточек, предъявленное игроку в одной точке Run-выдачи.
    /// </summary>
    public sealed class RunCardOffer
    {
        private readonly RunCardId[] _cards;

        public RunCardOffer(
            int rewardOrdinal,
            int rerollIndex,
            IReadOnlyList<RunCardId> cards)
        {
            if (rewardOrdinal <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(rewardOrdinal));
            }

            if (rerollIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(rerollIndex));
            }

            if (cards is null)
            {
                throw new ArgumentNullException(nameof(cards));
            }

            // Zero or more than four cards throws; the generator keeps its offers inside this
            // range.
            if (cards.Count <= 0 || cards.Count > 4)
            {
                throw new ArgumentException(
                    "Offer должен содержать от 1 до 4 карточек.",
                    nameof(cards));
            }

            // The array is filled as each id passes its checks; an exception midway discards the
            // whole object.
            _cards = new RunCardId[cards.Count];
            var identifiers = new HashSet<RunCardId>();
            for (var index = 0; index < cards.Count; index++)
            {
                var cardId = cards[index];
                if (!cardId.IsInitialized)
                {
                    throw new ArgumentException(
                        "Offer содержит неинициализированную карточку.",
                        nameof(cards));
                }

                if (!identifiers.Add(cardId))
                {
                    throw new ArgumentException(
                        $"Карточка '{cardId}' повторяется в одном offer.",
                        nameof(cards));
                }

                _cards[index] = cardId;
            }

            RewardOrdinal = rewardOrdinal;
            RerollIndex = rerollIndex;
        }

        public int RewardOrdinal { get; }
        public int RerollIndex { get; }
        public int Count => _cards.Length;

        public RunCardId GetCardAt(int index)
        {
            // The uint cast makes negative indexes fail the same bound check.
            if ((uint)index >= (uint)_cards.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _cards[index];
        }

        public bool Contains(RunCardId cardId)
        {
            // Uninitialized ids are never stored, so they can be rejected without scanning.
            if (!cardId.IsInitialized)
            {
                return false;
            }

            for (var index = 0; index < _cards.Length; index++)
            {
                if (_cards[index] == cardId)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
