using System;
using System.Collections.Generic;
using Raid.Core.Narrative;

namespace Raid.Application.Narrative
{
    /// <summary>
    /// Immutable snapshot завершённых narrative interactions.
    /// </summary>
    public sealed class NarrativeInteractionSnapshot
    {
        private readonly NarrativeInteractionId[] _completedInteractionIds;

        /// <summary>
        /// Создаёт snapshot, отклоняя неинициализированный или дублирующий Id.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="completedInteractionIds" /> равен null.
        /// </exception>
        /// <exception cref="ArgumentException">Обнаружен неинициализированный или дублирующий Id.</exception>
        public NarrativeInteractionSnapshot(
            NarrativeInteractionId[] completedInteractionIds)
        {
            // An empty array is valid and gives a snapshot with zero interactions.
            if (completedInteractionIds == null)
            {
                throw new ArgumentNullException(nameof(completedInteractionIds));
            }

            // Ids are copied into a private array, so later changes to the caller's array cannot
            // alter the snapshot.
            var uniqueIds = new HashSet<NarrativeInteractionId>();
            _completedInteractionIds = new NarrativeInteractionId[completedInteractionIds.Length];
            for (int index = 0; index < completedInteractionIds.Length; index++)
            {
                NarrativeInteractionId interactionId = completedInteractionIds[index];
                if (!interactionId.IsInitialized)
                {
                    throw new ArgumentException(
                        "Narrative Interaction Id должен быть инициализирован.",
                        nameof(completedInteractionIds));
                }

                // A duplicate aborts the whole build; because the array is private and nothing is
                // ever half-exposed, the count always equals the number of unique Ids.
                if (!uniqueIds.Add(interactionId))
                {
                    throw new ArgumentException(
                        $"Narrative Interaction Id '{interactionId}' повторяется в snapshot.",
                        nameof(completedInteractionIds));
                }

                _completedInteractionIds[index] = interactionId;
            }
        }

        /// <summary>
        /// Количество уникальных завершённых interactions.
        /// </summary>
        public int CompletedInteractionCount => _completedInteractionIds.Length;

        /// <summary>
        /// Возвращает Id по индексу из явного snapshot contract.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <paramref name="index" /> выходит за границы snapshot.
        /// </exception>
        public NarrativeInteractionId GetCompletedInteractionAt(int index)
        {
            // The unsigned cast makes a negative index wrap to a large value, so one comparison
            // rejects both negative and too-large indexes.
            if ((uint)index >= (uint)_completedInteractionIds.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _completedInteractionIds[index];
        }
    }
}
