using System;
using System.Collections.Generic;
using Raid.Core.Narrative;

namespace Raid.Application.Narrative
{
    /// <summary>
    /// Mutable состояние завершённых narrative interactions.
    /// </summary>
    public sealed class NarrativeInteractionState
    {
        private readonly HashSet<NarrativeInteractionId> _completedInteractionIds =
            new HashSet<NarrativeInteractionId>();

        /// <summary>
        /// Уникальное количество завершённых interactions.
        /// </summary>
        public int CompletedInteractionCount => _completedInteractionIds.Count;

        /// <summary>
        /// Проверяет, завершал ли игрок interaction c этим deterministic Id.
        /// </summary>
        public bool HasCompleted(NarrativeInteractionId interactionId)
        {
            // An uninitialized Id is treated as never completed instead of throwing, so queries
            // stay tolerant while Complete stays strict.
            if (!interactionId.IsInitialized)
            {
                return false;
            }

            return _completedInteractionIds.Contains(interactionId);
        }

        /// <summary>
        /// Помечает interaction завершённым.
        /// </summary>
        /// <exception cref="ArgumentException">
        /// <paramref name="interactionId" /> не инициализирован.
        /// </exception>
        /// <returns>
        /// True, когда interaction была добавлена этим вызовом; false, если Id уже
        /// присутствовал.
        /// </returns>
        public bool Complete(NarrativeInteractionId interactionId)
        {
            EnsureInteractionId(interactionId);
            return _completedInteractionIds.Add(interactionId);
        }

        /// <summary>
        /// Полностью заменяет narrative state содержимым snapshot.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="snapshot" /> равен null.</exception>
        public void Restore(NarrativeInteractionSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            // Everything is validated into a temporary set before Clear, so a throw leaves the
            // current state untouched.
            var restoredIds = new HashSet<NarrativeInteractionId>();
            for (int index = 0; index < snapshot.CompletedInteractionCount; index++)
            {
                NarrativeInteractionId interactionId = snapshot.GetCompletedInteractionAt(index);
                // The snapshot constructor already rejects duplicates, so this check only guards
                // the invariant again.
                if (!restoredIds.Add(interactionId))
                {
                    throw new InvalidOperationException(
                        "Narrative Interaction snapshot содержит дублирующий Id "
                        + $"'{interactionId}'.");
                }
            }

            _completedInteractionIds.Clear();
            foreach (NarrativeInteractionId interactionId in restoredIds)
            {
                _completedInteractionIds.Add(interactionId);
            }
        }

        /// <summary>
        /// Создаёт deterministic snapshot текущих narrative interactions.
        /// </summary>
        public NarrativeInteractionSnapshot CaptureSnapshot()
        {
            var interactionIds = new NarrativeInteractionId[_completedInteractionIds.Count];
            var index = 0;
            foreach (NarrativeInteractionId interactionId in _completedInteractionIds)
            {
                interactionIds[index] = interactionId;
                index++;
            }

            // Ordinal sort by Value makes the snapshot order independent of HashSet enumeration,
            // so equal states persist identically.
            Array.Sort(interactionIds, (left, right) => StringComparer.Ordinal.Compare(
                left.Value,
                right.Value));
            return new NarrativeInteractionSnapshot(interactionIds);
        }

        /// <summary>
        /// Очищает narrative state при full progress wipe.
        /// </summary>
        public void Reset()
        {
            _completedInteractionIds.Clear();
        }

        private static void EnsureInteractionId(NarrativeInteractionId interactionId)
        {
            if (!interactionId.IsInitialized)
            {
                throw new ArgumentException(
                    "Narrative Interaction Id должен быть инициализирован.",
                    nameof(interactionId));
            }
        }
    }
}
