/*
 * Holds the offer size, the Laser/Ranged guarantee flag and the set of room ordinals that grant a
 * reward. The constructor validates the ordinals, copies them and sorts them ascending. That
 * sorted order is what GetRewardRoomOrdinalAt indexes and what lets TryGetRewardSequenceIndex use
 * binary search to turn a room ordinal into its position in the reward sequence.
 */
using System;
using System.Collections.Generic;

namespace Raid.Gameplay.RunProgression
{
    /// <summary>
    /// Неизменяемые бизнес-настройки выдачи Run-карточек на комнатах с наградой.
    /// </summary>
    public sealed class RunCardOfferSettings
    {
        private readonly int[] _rewardRoomOrdinals;

        public RunCardOfferSettings(
            int offerCardCount,
            bool ensureLaserAndRangedWhileEmpty,
            IReadOnlyList<int> rewardRoomOrdinals)
        {
            // Only 3 or 4 are allowed; the generator may raise 3 to 4 but never goes above 4.
            if (offerCardCount is < 3 or > 4)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(offerCardCount),
                    offerCardCount,
                    "Offer должен содержать 3 или 4 карточки.");
            }

            if (rewardRoomOrdinals is null)
            {
                throw new ArgumentNullException(nameof(rewardRoomOrdinals));
            }

            _rewardRoomOrdinals = new int[rewardRoomOrdinals.Count];
            var identifiers = new HashSet<int>();
            for (var index = 0; index < rewardRoomOrdinals.Count; index++)
            {
                var roomOrdinal = rewardRoomOrdinals[index];
                if (roomOrdinal <= 0)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(rewardRoomOrdinals),
                        roomOrdinal,
                        "Порядковый номер reward-room должен быть положительным.");
                }

                if (!identifiers.Add(roomOrdinal))
                {
                    throw new ArgumentException(
                        $"Reward-room #{roomOrdinal} указана несколько раз.",
                        nameof(rewardRoomOrdinals));
                }

                _rewardRoomOrdinals[index] = roomOrdinal;
            }

            // Sorting after validation fixes the reward sequence order whatever the input order,
            // and BinarySearch below needs it.
            Array.Sort(_rewardRoomOrdinals);
            OfferCardCount = offerCardCount;
            EnsureLaserAndRangedWhileEmpty = ensureLaserAndRangedWhileEmpty;
        }

        /// <summary>
        /// Returns a new instance on each access; with no reward rooms, TryGetRewardSequenceIndex
        /// never finds a room.
        /// </summary>
        public static RunCardOfferSettings Default => new(
            offerCardCount: 3,
            ensureLaserAndRangedWhileEmpty: false,
            rewardRoomOrdinals: Array.Empty<int>());

        public int OfferCardCount { get; }
        public bool EnsureLaserAndRangedWhileEmpty { get; }
        public int RewardRoomCount => _rewardRoomOrdinals.Length;

        public int GetRewardRoomOrdinalAt(int index)
        {
            if ((uint)index >= (uint)_rewardRoomOrdinals.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _rewardRoomOrdinals[index];
        }

        public bool TryGetRewardSequenceIndex(int roomOrdinal, out int rewardSequenceIndex)
        {
            if (roomOrdinal <= 0)
            {
                rewardSequenceIndex = -1;
                return false;
            }

            // Example: inputs {5, 2, 9} are stored as {2, 5, 9}; room 5 gives index 1, and room 4
            // gives a negative result and false.
            var index = Array.BinarySearch(_rewardRoomOrdinals, roomOrdinal);
            if (index < 0)
            {
                rewardSequenceIndex = -1;
                return false;
            }

            rewardSequenceIndex = index;
            return true;
        }
    }
}
