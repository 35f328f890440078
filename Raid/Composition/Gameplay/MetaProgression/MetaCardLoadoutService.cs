/*
 * Runs meta card unlock, activation and deactivation against a shared progression state. Read-only
 * queries check the rules against a fresh snapshot. Every mutating call initializes the
 * coordinator, takes a one-slot gate, flushes any pending settlement, rechecks the rules on a new
 * snapshot, and then commits a mutation delegate through the coordinator. Persistence results
 * become operation results. After a successful commit that changes the active set, subscribers of
 * ActiveLoadoutChanged are notified. The rule methods receive array copies of the snapshot's
 * unlocked and active ids.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.MetaProgression;
using Raid.Core.MetaProgression;
using Raid.Gameplay.MetaProgression;
using UnityEngine;

namespace Raid.Composition.Gameplay.MetaProgression
{
    public sealed class MetaCardLoadoutService
    {
        private readonly MetaProgressionState _state;
        private readonly MetaProgressionCoordinator _coordinator;
        private readonly MetaCardCatalog _catalog;
        private readonly MetaCardLoadoutRules _rules;
        /// <summary>
        /// The gate starts with a count of one, so only one check-then-commit sequence runs at a
        /// time. Without it, two calls could both pass a rule check against the same snapshot and
        /// then both commit.
        /// </summary>
        private readonly SemaphoreSlim _operationGate = new SemaphoreSlim(1, 1);

        public MetaCardLoadoutService(
            MetaProgressionState state,
            MetaProgressionCoordinator coordinator,
            MetaCardCatalog catalog,
            MetaCardLoadoutRules rules)
        {
            // Every dependency is required; a null argument throws here rather than failing later
            // inside an operation.
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _rules = rules ?? throw new ArgumentNullException(nameof(rules));
        }

        /// <summary>
        /// Raised only after a commit that changes the active card set. Each subscriber is called
        /// separately by NotifyActiveLoadoutChanged.
        /// </summary>
        public event Action ActiveLoadoutChanged;

        public bool IsUnlocked(MetaCardId cardId)
        {
            return _state.IsCardUnlocked(cardId);
        }

        public bool IsActive(MetaCardId cardId)
        {
            return _state.IsCardActive(cardId);
        }

        /// <summary>
        /// Capacity is not stored. The rules compute it from the currently active ids, so it
        /// follows each committed activation or deactivation.
        /// </summary>
        public int GetSkillCapacity()
        {
            MetaProgressionSnapshot snapshot = _state.CaptureSnapshot();
            MetaCardId[] activeCardIds = CopyActiveCardIds(snapshot);
            return _rules.GetSkillCapacity(activeCardIds);
        }

        public int GetUsedSkillPoints()
        {
            MetaProgressionSnapshot snapshot = _state.CaptureSnapshot();
            MetaCardId[] activeCardIds = CopyActiveCardIds(snapshot);
            return _rules.GetUsedSkillPoints(activeCardIds);
        }

        /// <summary>
        /// The query methods neither take the gate nor flush pending settlement. Their answer
        /// reflects the state as it stands, and the async operations repeat the same check after
        /// flushing.
        /// </summary>
        public MetaCardLoadoutFailure GetUnlockFailure(MetaCardId cardId)
        {
            MetaProgressionSnapshot snapshot = _state.CaptureSnapshot();
            return _rules.GetUnlockFailure(
                cardId,
                snapshot.ExperienceBalance,
                CopyUnlockedCardIds(snapshot));
        }

        public MetaCardLoadoutFailure GetActivateFailure(MetaCardId cardId)
        {
            MetaProgressionSnapshot snapshot = _state.CaptureSnapshot();
            return _rules.GetActivateFailure(
                cardId,
                CopyUnlockedCardIds(snapshot),
                CopyActiveCardIds(snapshot));
        }

        public MetaCardLoadoutFailure GetDeactivateFailure(MetaCardId cardId)
        {
            MetaProgressionSnapshot snapshot = _state.CaptureSnapshot();
            return _rules.GetDeactivateFailure(cardId, CopyActiveCardIds(snapshot));
        }

        public async Task<MetaCardLoadoutOperationResult> UnlockAsync(
            MetaCardId cardId,
            CancellationToken cancellationToken)
        {
            // The coordinator is initialized before the gate is requested, so a slow first
            // initialization does not hold the gate.
            await _coordinator.InitializeAsync(cancellationToken);
            // WaitAsync sits outside the try. A cancelled wait therefore never reaches the finally
            // and never releases a slot it did not take.
            await _operationGate.WaitAsync(cancellationToken);
            try
            {
                // Pending settlement is flushed first, so the balance and card sets checked below
                // include it. A failed flush is returned unchanged and nothing is mutated.
                MetaCardLoadoutOperationResult settlement = await FlushPendingSettlementAsync(cancellationToken);
                if (!settlement.IsSuccess)
                {
                    return settlement;
                }

                // The snapshot is taken inside the gate and after the flush, so it matches what
                // the commit will start from.
                MetaProgressionSnapshot snapshot = _state.CaptureSnapshot();
                MetaCardLoadoutFailure failure = _rules.GetUnlockFailure(
                    cardId,
                    snapshot.ExperienceBalance,
                    CopyUnlockedCardIds(snapshot));
                if (failure != MetaCardLoadoutFailure.None)
                {
                    return MetaCardLoadoutOperationResult.Rejected(failure);
                }

                // The definition is read once, outside the closure. The cost, the branch test
                // inside the mutation and the notification check below all use the same values.
                MetaCardDefinition definition = _catalog.Get(cardId);
                MetaCardLoadoutOperationResult result = ToOperationResult(
                    await _coordinator.CommitMutationAsync(
                        state =>
                        {
                            // A cost of zero skips SpendExperience entirely. For example, a free
                            // card only calls UnlockCard.
                            if (definition.UnlockExperienceCost > 0L)
                            {
                                state.SpendExperience(definition.UnlockExperienceCost);
                            }

                            // A false return means the card was already unlocked even though the
                            // rule check passed. The exception is raised inside the mutation
                            // delegate handed to the coordinator.
                            if (!state.UnlockCard(cardId))
                            {
                                throw new InvalidOperationException(
                                    $"Meta Card '{cardId}' уже была unlocked.");
                            }

                            // Cards in the SkillCapacity branch are activated in the same mutation
                            // that unlocks them. This is why the unlock path notifies only for
                            // this branch.
                            if (definition.Branch == MetaCardBranch.SkillCapacity &&
                                !state.ActivateCard(cardId))
                            {
                                throw new InvalidOperationException(
                                    $"Meta Card '{cardId}' уже была active.");
                            }
                        },
                        cancellationToken));

                // Cards in other branches stay inactive when unlocked, so their unlock leaves the
                // active set unchanged and raises no event.
                if (result.IsSuccess && definition.Branch == MetaCardBranch.SkillCapacity)
                {
                    NotifyActiveLoadoutChanged();
                }

                return result;
            }
            finally
            {
                // Releasing in finally frees the gate on early returns, rejections and exceptions
                // from the commit alike.
                _operationGate.Release();
            }
        }

        public async Task<MetaCardLoadoutOperationResult> ActivateAsync(
            MetaCardId cardId,
            CancellationToken cancellationToken)
        {
            await _coordinator.InitializeAsync(cancellationToken);
            await _operationGate.WaitAsync(cancellationToken);
            try
            {
                MetaCardLoadoutOperationResult settlement = await FlushPendingSettlementAsync(cancellationToken);
                if (!settlement.IsSuccess)
                {
                    return settlement;
                }

                MetaProgressionSnapshot snapshot = _state.CaptureSnapshot();
                MetaCardLoadoutFailure failure = _rules.GetActivateFailure(
                    cardId,
                    CopyUnlockedCardIds(snapshot),
                    CopyActiveCardIds(snapshot));
                if (failure != MetaCardLoadoutFailure.None)
                {
                    return MetaCardLoadoutOperationResult.Rejected(failure);
                }

                MetaCardLoadoutOperationResult result = ToOperationResult(
                    await _coordinator.CommitMutationAsync(
                        state =>
                        {
                            if (!state.ActivateCard(cardId))
                            {
                                throw new InvalidOperationException(
                                    $"Meta Card '{cardId}' уже была active.");
                            }
                        },
                        cancellationToken));
                // Handlers run before the gate is released. Any operation a handler starts on this
                // service waits until this one returns.
                if (result.IsSuccess)
                {
                    NotifyActiveLoadoutChanged();
                }

                return result;
            }
            finally
            {
                _operationGate.Release();
            }
        }

        public async Task<MetaCardLoadoutOperationResult> DeactivateAsync(
            MetaCardId cardId,
            CancellationToken cancellationToken)
        {
            await _coordinator.InitializeAsync(cancellationToken);
            await _operationGate.WaitAsync(cancellationToken);
            try
            {
                MetaCardLoadoutOperationResult settlement = await FlushPendingSettlementAsync(cancellationToken);
                if (!settlement.IsSuccess)
                {
                    return settlement;
                }

                MetaProgressionSnapshot snapshot = _state.CaptureSnapshot();
                MetaCardLoadoutFailure failure = _rules.GetDeactivateFailure(
                    cardId,
                    CopyActiveCardIds(snapshot));
                if (failure != MetaCardLoadoutFailure.None)
                {
                    return MetaCardLoadoutOperationResult.Rejected(failure);
                }

                MetaCardLoadoutOperationResult result = ToOperationResult(
                    await _coordinator.CommitMutationAsync(
                        state =>
                        {
                            // A false return means the card was already inactive despite the rule
                            // check. As with the other paths, the throw happens inside the
                            // committed mutation.
                            if (!state.DeactivateCard(cardId))
                            {
                                throw new InvalidOperationException(
                                    $"Meta Card '{cardId}' уже была inactive.");
                            }
                        },
                        cancellationToken));
                if (result.IsSuccess)
                {
                    NotifyActiveLoadoutChanged();
                }

                return result;
            }
            finally
            {
                _operationGate.Release();
            }
        }

        private async Task<MetaCardLoadoutOperationResult> FlushPendingSettlementAsync(
            CancellationToken cancellationToken)
        {
            // Wraps the coordinator's flush so that a save failure maps to the same
            // PersistenceFailure result as a failed commit.
            return ToOperationResult(await _coordinator.FlushPendingSettlementAsync(cancellationToken));
        }

        private void NotifyActiveLoadoutChanged()
        {
            // The delegate is copied to a local, so a handler unsubscribing between the null check
            // and the loop cannot change the list being invoked.
            Action handlers = ActiveLoadoutChanged;
            if (handlers == null)
            {
                return;
            }

            // Each handler is invoked on its own, and its exception is logged. One failing
            // subscriber neither stops the rest nor turns an already committed change into a
            // failed result.
            foreach (Delegate rawHandler in handlers.GetInvocationList())
            {
                try
                {
                    ((Action)rawHandler)();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        /// <summary>
        /// The long carried by a successful result is discarded; only the error of a failed save is
        /// passed on.
        /// </summary>
        private static MetaCardLoadoutOperationResult ToOperationResult(
            Raid.Core.Results.Result<long, MetaProgressionSaveFailure> result)
        {
            return result.IsSuccess
                ? MetaCardLoadoutOperationResult.Success()
                : MetaCardLoadoutOperationResult.PersistenceFailure(result.Error);
        }

        private static MetaCardId[] CopyUnlockedCardIds(MetaProgressionSnapshot snapshot)
        {
            // The array is sized from the snapshot's count, so a snapshot with no unlocked cards
            // yields an empty array rather than null.
            MetaCardId[] cardIds = new MetaCardId[snapshot.UnlockedCardCount];
            for (int i = 0; i < cardIds.Length; i++)
            {
                cardIds[i] = snapshot.GetUnlockedCardAt(i);
            }

            return cardIds;
        }

        private static MetaCardId[] CopyActiveCardIds(MetaProgressionSnapshot snapshot)
        {
            // Works the same way for active ids. For example, a snapshot with two active cards
            // yields a two-element array in the snapshot's index order.
            MetaCardId[] cardIds = new MetaCardId[snapshot.ActiveCardCount];
            for (int i = 0; i < cardIds.Length; i++)
            {
                cardIds[i] = snapshot.GetActiveCardAt(i);
            }

            return cardIds;
        }
    }
}
