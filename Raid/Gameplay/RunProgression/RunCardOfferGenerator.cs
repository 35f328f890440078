/*
 * Builds a card offer for one reward point from the run seed, reward ordinal, reroll index, the
 * player's current cards and the catalog, so the same arguments and catalog give the same offer.
 * TryGenerate filters the catalog to cards the player can still take, can force one Laser and one
 * Ranged card while those slots are empty, fills the rest by weighted draws, then shuffles. A
 * private random struct passed by ref carries one state through every draw and the shuffle, so the
 * order of these steps fixes which numbers each step sees. A previous offer for the same reward
 * point makes the draws prefer cards it did not show.
 */
using System;
using System.Collections.Generic;

namespace Raid.Gameplay.RunProgression
{
    /// <summary>
    /// Детерминированно собирает offer Run-карточек для конкретной точки выдачи.
    /// </summary>
    public sealed class RunCardOfferGenerator
    {
        private readonly RunCardCatalog _catalog;

        public RunCardOfferGenerator(RunCardCatalog catalog)
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        }

        public bool TryGenerate(
            uint runSeed,
            int rewardOrdinal,
            int rerollIndex,
            in PlayerRunProgressionSnapshot progression,
            out RunCardOffer offer,
            RunCardOffer previousOffer = null)
        {
            // Validation runs first, so bad arguments throw even when no card could be offered.
            ValidateInput(
                rewardOrdinal,
                rerollIndex,
                in progression,
                previousOffer);

            var candidates = BuildApplicableCandidates(in progression);
            // With no takeable card the method returns false and a null offer rather than an empty
            // offer, which RunCardOffer would reject.
            if (candidates.Count == 0)
            {
                offer = null;
                return false;
            }

            var random = new DeterministicRandom(CreateSeed(
                runSeed,
                rewardOrdinal,
                rerollIndex));
            var targetCount = _catalog.OfferSettings.OfferCardCount;
            // The extra-choice card adds one place, capped at four: a setting of 3 becomes 4, a
            // setting of 4 stays 4.
            if (progression.HasCard(RunCardIds.UtilityExtraChoice))
            {
                targetCount = Math.Min(
                    4,
                    targetCount + 1);
            }

            // Never ask for more cards than exist; e.g. a target of 4 with 2 candidates gives an
            // offer of 2. Candidates is non-empty here, so the target is at least 1.
            targetCount = Math.Min(targetCount, candidates.Count);
            var selected = new List<RunCardDefinition>(targetCount);
            var selectedIds = new HashSet<RunCardId>();

            // Guaranteed picks run before the free draws so they claim places first; each throws
            // InvalidOperationException if no candidate of its type exists.
            if (_catalog.OfferSettings.EnsureLaserAndRangedWhileEmpty)
            {
                if (!progression.TryGetCard(RunCardSlot.Laser, out _))
                {
                    SelectRequiredType(
                        candidates,
                        selected,
                        selectedIds,
                        RunCardType.Laser,
                        previousOffer,
                        ref random);
                }

                // The Ranged pick is skipped when the Laser pick already filled the target, e.g. a
                // target of 1.
                if (selected.Count < targetCount
                    && !progression.TryGetCard(RunCardSlot.Ranged, out _))
                {
                    SelectRequiredType(
                        candidates,
                        selected,
                        selectedIds,
                        RunCardType.Ranged,
                        previousOffer,
                        ref random);
                }
            }

            // Each pass draws first among cards not in the previous offer and, failing that, among
            // all remaining candidates; the loop ends early only when neither draw finds a card.
            while (selected.Count < targetCount)
            {
                if (!TrySelectWeighted(
                        candidates,
                        selectedIds,
                        requiredType: null,
                        previousOffer,
                        excludePrevious: true,
                        ref random,
                        out var definition)
                    && !TrySelectWeighted(
                        candidates,
                        selectedIds,
                        requiredType: null,
                        previousOffer,
                        excludePrevious: false,
                        ref random,
                        out definition))
                {
                    break;
                }

                AddSelected(selected, selectedIds, definition!);
            }

            // Shuffling after selection keeps the guaranteed Laser and Ranged cards from always
            // standing first.
            Shuffle(selected, ref random);
            var cards = new RunCardId[selected.Count];
            for (var index = 0; index < selected.Count; index++)
            {
                cards[index] = selected[index].Id;
            }

            offer = new RunCardOffer(rewardOrdinal, rerollIndex, cards);
            return true;
        }

        /// <summary>
        /// A card is a candidate only with positive weight, when the player does not own it yet and
        /// a slot of its type is still free.
        /// </summary>
        private List<RunCardDefinition> BuildApplicableCandidates(
            in PlayerRunProgressionSnapshot progression)
        {
            var result = new List<RunCardDefinition>(_catalog.Count);
            for (var index = 0; index < _catalog.Count; index++)
            {
                var definition = _catalog.GetAt(index);
                if (definition.SelectionWeight <= 0f
                    || progression.HasCard(definition.Id)
                    || !CanAcquireType(in progression, definition.Type))
                {
                    continue;
                }

                result.Add(definition);
            }

            return result;
        }

        private static bool CanAcquireType(
            in PlayerRunProgressionSnapshot progression,
            RunCardType type)
        {
            // Utility cards stay takeable while at least one of the three utility slots is empty.
            return type switch
            {
                RunCardType.Laser => !progression.TryGetCard(RunCardSlot.Laser, out _),
                RunCardType.Ranged => !progression.TryGetCard(RunCardSlot.Ranged, out _),
                RunCardType.Dash => !progression.TryGetCard(RunCardSlot.Dash, out _),
                RunCardType.Utility =>
                    !progression.TryGetCard(RunCardSlot.Utility1, out _)
                    || !progression.TryGetCard(RunCardSlot.Utility2, out _)
                    || !progression.TryGetCard(RunCardSlot.Utility3, out _),
                _ => throw new ArgumentOutOfRangeException(
                    nameof(type),
                    type,
                    "Тип Run-карточки не поддерживается."),
            };
        }

        private static void SelectRequiredType(
            IReadOnlyList<RunCardDefinition> candidates,
            List<RunCardDefinition> selected,
            HashSet<RunCardId> selectedIds,
            RunCardType requiredType,
            RunCardOffer previousOffer,
            ref DeterministicRandom random)
        {
            // Same two-step preference as the free draws, limited to one type.
            if (!TrySelectWeighted(
                    candidates,
                    selectedIds,
                    requiredType,
                    previousOffer,
                    excludePrevious: true,
                    ref random,
                    out var definition)
                && !TrySelectWeighted(
                    candidates,
                    selectedIds,
                    requiredType,
                    previousOffer,
                    excludePrevious: false,
                    ref random,
                    out definition))
            {
                throw new InvalidOperationException(
                    "Не удалось подобрать обязательную "
                    + $"Run-карточку типа '{requiredType}'.");
            }

            AddSelected(selected, selectedIds, definition!);
        }

        private static bool TrySelectWeighted(
            IReadOnlyList<RunCardDefinition> candidates,
            HashSet<RunCardId> selectedIds,
            RunCardType? requiredType,
            RunCardOffer previousOffer,
            bool excludePrevious,
            ref DeterministicRandom random,
            out RunCardDefinition selected)
        {
            // The same filter runs in both passes, so this sum matches the walk below.
            var totalWeight = 0d;
            for (var index = 0; index < candidates.Count; index++)
            {
                var candidate = candidates[index];
                if (!CanParticipate(
                        candidate,
                        selectedIds,
                        requiredType,
                        previousOffer,
                        excludePrevious))
                {
                    continue;
                }

                totalWeight += candidate.SelectionWeight;
            }

            // No participant, or only zero weights, means nothing can be drawn.
            if (totalWeight <= 0d)
            {
                selected = null!;
                return false;
            }

            // Pick a point in [0, total) and walk the participants subtracting weights; the card
            // that takes the remainder below zero wins. E.g. weights 1 and 3 with a draw of 0.5:
            // remaining 2, then 1, then -2, so the second card wins, with odds of 3 in 4.
            var remainingWeight = random.Next01() * totalWeight;
            RunCardDefinition? lastParticipant = null;
            for (var index = 0; index < candidates.Count; index++)
            {
                var candidate = candidates[index];
                if (!CanParticipate(
                        candidate,
                        selectedIds,
                        requiredType,
                        previousOffer,
                        excludePrevious))
                {
                    continue;
                }

                lastParticipant = candidate;
                remainingWeight -= candidate.SelectionWeight;
                if (remainingWeight < 0d)
                {
                    selected = candidate;
                    return true;
                }
            }

            // Reached only if rounding keeps the remainder from dropping below zero; the last
            // participant then takes the pick.
            selected = lastParticipant!;
            return selected is not null;
        }

        private static bool CanParticipate(
            RunCardDefinition? candidate,
            HashSet<RunCardId> selectedIds,
            RunCardType? requiredType,
            RunCardOffer previousOffer,
            bool excludePrevious)
        {
            if (candidate is null
                || candidate.SelectionWeight <= 0f
                || selectedIds.Contains(candidate.Id))
            {
                return false;
            }

            if (requiredType.HasValue && candidate.Type != requiredType.Value)
            {
                return false;
            }

            // Previous-offer exclusion applies only on the first pass and only when a previous
            // offer exists.
            return !excludePrevious
                || previousOffer is null
                || !previousOffer.Contains(candidate.Id);
        }

        private static void AddSelected(
            List<RunCardDefinition> selected,
            HashSet<RunCardId> selectedIds,
            RunCardDefinition definition)
        {
            if (definition is null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            // Upholds RunCardOffer's no-duplicates rule before the list grows.
            if (!selectedIds.Add(definition.Id))
            {
                throw new InvalidOperationException(
                    $"Карточка '{definition.Id}' уже "
                    + "добавлена в текущий offer.");
            }

            selected.Add(definition);
        }

        private static void Shuffle(
            List<RunCardDefinition> selected,
            ref DeterministicRandom random)
        {
            // Fisher–Yates from the end: each position swaps with a random position at or before
            // it, since NextIndex(index + 1) returns 0 through index.
            for (var index = selected.Count - 1; index > 0; index--)
            {
                var otherIndex = random.NextIndex(index + 1);
                if (otherIndex == index)
                {
                    continue;
                }

                var value = selected[index];
                selected[index] = selected[otherIndex];
                selected[otherIndex] = value;
            }
        }

        private static void ValidateInput(
            int rewardOrdinal,
            int rerollIndex,
            in PlayerRunProgressionSnapshot progression,
            RunCardOffer previousOffer)
        {
            if (rewardOrdinal <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(rewardOrdinal));
            }

            if (rerollIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(rerollIndex));
            }

            // A default struct snapshot has SlotCount 0.
            if (progression.SlotCount != RunCardSlotRules.SlotCount)
            {
                throw new ArgumentException(
                    "Run progression snapshot должен быть инициализирован.",
                    nameof(progression));
            }

            // The previous offer must belong to the same reward point; its reroll index is not
            // checked.
            if (previousOffer is not null
                && previousOffer.RewardOrdinal != rewardOrdinal)
            {
                throw new ArgumentException(
                    "Previous offer относится к другой точке Run-выдачи.",
                    nameof(previousOffer));
            }
        }

        private static uint CreateSeed(
            uint runSeed,
            int rewardOrdinal,
            int rerollIndex)
        {
            // Each input is folded in and remixed in turn, so changing any one of them changes the
            // whole seed. Using rerollIndex + 1 keeps reroll 0 from adding a zero term, and a zero
            // result is replaced because the generator cannot leave a zero state.
            var value = Mix(unchecked(runSeed ^ 0x9E3779B9U));
            value = Mix(unchecked(value
                ^ (uint)unchecked(rewardOrdinal * unchecked((int)0x85EBCA6B))));
            value = Mix(unchecked(value
                ^ (uint)unchecked((rerollIndex + 1) * unchecked((int)0xC2B2AE35))));
            return value == 0U ? 0xA341316CU : value;
        }

        private static uint Mix(uint value)
        {
            // Alternating xor-shifts and multiplications spread input bits across the output, so
            // neighbouring ordinals or rerolls give unrelated seeds.
            value ^= value >> 16;
            value *= 0x7FEB352DU;
            value ^= value >> 15;
            value *= 0x846CA68BU;
            value ^= value >> 16;
            return value;
        }

        /// <summary>
        /// Small shift-and-xor generator; as a struct it is passed by ref so every draw advances
        /// one shared state.
        /// </summary>
        private struct DeterministicRandom
        {
            private uint _state;

            public DeterministicRandom(uint seed)
            {
                // Zero is a fixed point of the shift-and-xor step and would yield zero forever, so
                // it is replaced.
                _state = seed == 0U ? 0xA341316CU : seed;
            }

            public double Next01()
            {
                // Dividing by 2^32 maps the full uint range onto [0, 1); 1.0 is never returned.
                return NextUInt() / 4294967296d;
            }

            public int NextIndex(int exclusiveMaximum)
            {
                if (exclusiveMaximum <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(exclusiveMaximum));
                }

                // Remainder reduction to 0 through exclusiveMaximum - 1.
                return (int)(NextUInt() % (uint)exclusiveMaximum);
            }

            private uint NextUInt()
            {
                var value = _state;
                value ^= value << 13;
                value ^= value >> 17;
                value ^= value << 5;
                _state = value;
                return value;
            }
        }
    }
}
