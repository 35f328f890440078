using System;
using System.Collections.Generic;
using Raid.Core.MetaProgression;

namespace Raid.Application.MetaProgression
{
    /// <summary>
    /// Mutable Meta aggregate: experience balance, settlement journal и состояние Meta Cards.
    /// Меняется только через MetaProgressionCoordinator, который сохраняет его целиком.
    /// </summary>
    public sealed class MetaProgressionState
    {
        /// <summary>
        /// Lists keep insertion order, so equal histories persist identically.
        /// </summary>
        private readonly List<MetaProgressionSettlementRecord> _settlements =
            new List<MetaProgressionSettlementRecord>();
        private readonly List<MetaCardId> _unlockedCardIds = new List<MetaCardId>();
        private readonly List<MetaCardId> _activeCardIds = new List<MetaCardId>();
        private long _experienceBalance;

        /// <summary>
        /// Completed narrative interactions are not part of this aggregate; the coordinator adds
        /// them to the persisted snapshot.
        /// </summary>
        public MetaProgressionSnapshot CaptureSnapshot()
        {
            return new MetaProgressionSnapshot(
                _experienceBalance,
                _settlements.ToArray(),
                _unlockedCardIds.ToArray(),
                _activeCardIds.ToArray());
        }

        /// <exception cref="ArgumentNullException"><paramref name="snapshot" /> равен null.</exception>
        public void Restore(MetaProgressionSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            _experienceBalance = snapshot.ExperienceBalance;
            _settlements.Clear();
            for (int index = 0; index < snapshot.SettlementCount; index++)
            {
                _settlements.Add(snapshot.GetSettlementAt(index));
            }

            _unlockedCardIds.Clear();
            for (int index = 0; index < snapshot.UnlockedCardCount; index++)
            {
                _unlockedCardIds.Add(snapshot.GetUnlockedCardAt(index));
            }

            _activeCardIds.Clear();
            for (int index = 0; index < snapshot.ActiveCardCount; index++)
            {
                _activeCardIds.Add(snapshot.GetActiveCardAt(index));
            }
        }

        /// <summary>
        /// Replaces everything with the given balance and no settlements or cards.
        /// </summary>
        public void Restore(long experienceBalance)
        {
            Restore(new MetaProgressionSnapshot(
                experienceBalance,
                Array.Empty<MetaProgressionSettlementRecord>()));
        }

        public bool TryGetSettlement(Guid runId, out MetaProgressionSettlementRecord record)
        {
            int index = FindSettlement(runId);
            record = index >= 0 ? _settlements[index] : default;
            return index >= 0;
        }

        /// <summary>
        /// Raises the Run's credited experience to targetCredit and adds only the shortfall to
        /// the balance. Example: record 40, target 100 credits 60; a repeat credits 0.
        /// </summary>
        /// <returns>Experience, добавленный этим вызовом.</returns>
        public long ApplySettlement(
            Guid runId,
            RunMetaExperienceSettlementReason reason,
            long targetCredit)
        {
            // The record constructor checks the run id, the reason and a negative target.
            var record = new MetaProgressionSettlementRecord(runId, reason, targetCredit);
            int index = FindSettlement(runId);
            long alreadyCredited = index >= 0 ? _settlements[index].CreditedExperience : 0L;
            if (index >= 0 && alreadyCredited >= targetCredit)
            {
                return 0L;
            }

            long delta = targetCredit - alreadyCredited;
            _experienceBalance = checked(_experienceBalance + delta);
            if (index >= 0)
            {
                _settlements[index] = record;
            }
            else
            {
                _settlements.Add(record);
            }

            return delta;
        }

        public bool IsCardUnlocked(MetaCardId cardId)
        {
            return _unlockedCardIds.Contains(cardId);
        }

        public bool IsCardActive(MetaCardId cardId)
        {
            return _activeCardIds.Contains(cardId);
        }

        /// <exception cref="ArgumentOutOfRangeException"><paramref name="amount" /> отрицательный.</exception>
        /// <exception cref="InvalidOperationException">Balance меньше <paramref name="amount" />.</exception>
        public void SpendExperience(long amount)
        {
            if (amount < 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(amount));
            }

            if (amount > _experienceBalance)
            {
                throw new InvalidOperationException("Недостаточно Meta experience для списания.");
            }

            _experienceBalance -= amount;
        }

        /// <returns>False, если карта уже была unlocked.</returns>
        public bool UnlockCard(MetaCardId cardId)
        {
            if (_unlockedCardIds.Contains(cardId))
            {
                return false;
            }

            _unlockedCardIds.Add(cardId);
            return true;
        }

        /// <returns>False, если карта уже была active.</returns>
        /// <exception cref="InvalidOperationException">Карта не unlocked.</exception>
        public bool ActivateCard(MetaCardId cardId)
        {
            if (!_unlockedCardIds.Contains(cardId))
            {
                throw new InvalidOperationException($"Meta Card '{cardId}' не unlocked.");
            }

            if (_activeCardIds.Contains(cardId))
            {
                return false;
            }

            _activeCardIds.Add(cardId);
            return true;
        }

        /// <returns>False, если карта уже была inactive.</returns>
        public bool DeactivateCard(MetaCardId cardId)
        {
            return _activeCardIds.Remove(cardId);
        }

        private int FindSettlement(Guid runId)
        {
            for (int index = 0; index < _settlements.Count; index++)
            {
                if (_settlements[index].RunId == runId)
                {
                    return index;
                }
            }

            return -1;
        }
    }
}
