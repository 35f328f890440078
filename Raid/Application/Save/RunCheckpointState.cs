/*
 * Holds the per-run checkpoint counters: the run identifier, the last committed sequence number,
 * and when and in which resume state the last checkpoint was saved. Saving is a two-step protocol.
 * CreateNextDocument builds a document numbered one past the committed sequence without changing
 * state, and CommitSavedCheckpoint advances the counters only for that exact document. Restore
 * replaces all counters from a loaded document, and CaptureSnapshot copies them into an immutable
 * value.
 */
using System;
using Raid.Application.SceneFlow;

namespace Raid.Application.Save
{
    public sealed class RunCheckpointState
    {
        /// <summary>
        /// Not readonly because Restore replaces it with the loaded run's identifier.
        /// </summary>
        private Guid _runId;
        /// <summary>
        /// Last committed sequence; 0 means nothing has been committed yet, so the first document
        /// is numbered 1.
        /// </summary>
        private long _checkpointSequence;
        private DateTime? _lastSavedAtUtc;
        private RunSaveResumeState? _lastResumeState;

        public RunCheckpointState()
        {
            // Each new instance starts a fresh run identity.
            _runId = Guid.NewGuid();
            _checkpointSequence = 0L;
            _lastSavedAtUtc = null;
            _lastResumeState = null;
        }

        public Guid RunId => _runId;

        public long CheckpointSequence => _checkpointSequence;

        public DateTime? LastSavedAtUtc => _lastSavedAtUtc;

        public RunSaveResumeState? LastResumeState => _lastResumeState;

        /// <summary>
        /// The shorter overloads forward with meta experience 0 and an empty combat-statistics
        /// document.
        /// </summary>
        public RunSaveDocument CreateNextDocument(
            SceneId sceneId,
            DateTime savedAtUtc,
            RunSaveResumeState resumeState,
            RunPlayerSaveDocument player,
            RunRoute route,
            int routeCurrentIndex)
        {
            return CreateNextDocument(
                sceneId,
                savedAtUtc,
                resumeState,
                player,
                0L,
                RunCombatStatisticsSaveDocument.Empty,
                route,
                routeCurrentIndex);
        }

        public RunSaveDocument CreateNextDocument(
            SceneId sceneId,
            DateTime savedAtUtc,
            RunSaveResumeState resumeState,
            RunPlayerSaveDocument player,
            long metaExperienceEarned,
            RunRoute route,
            int routeCurrentIndex)
        {
            return CreateNextDocument(
                sceneId,
                savedAtUtc,
                resumeState,
                player,
                metaExperienceEarned,
                RunCombatStatisticsSaveDocument.Empty,
                route,
                routeCurrentIndex);
        }

        public RunSaveDocument CreateNextDocument(
            SceneId sceneId,
            DateTime savedAtUtc,
            RunSaveResumeState resumeState,
            RunPlayerSaveDocument player,
            long metaExperienceEarned,
            RunCombatStatisticsSaveDocument combatStatistics,
            RunRoute route,
            int routeCurrentIndex)
        {
            // Checks run in order player, experience, statistics, route; sceneId and
            // routeCurrentIndex are passed through unchecked here.
            if (player == null)
            {
                throw new ArgumentNullException(nameof(player));
            }

            if (metaExperienceEarned < 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(metaExperienceEarned));
            }

            if (combatStatistics == null)
            {
                throw new ArgumentNullException(nameof(combatStatistics));
            }

            if (route == null)
            {
                throw new ArgumentNullException(nameof(route));
            }

            long nextSequence;
            try
            {
                // Checked arithmetic: at long.MaxValue the increment overflows and is rethrown as
                // InvalidOperationException. The counter is not touched, so two calls without a
                // commit yield the same number.
                nextSequence = checked(_checkpointSequence + 1L);
            }
            catch (OverflowException exception)
            {
                throw new InvalidOperationException(
                    "Номер checkpoint достиг предельного значения.",
                    exception);
            }

            return new RunSaveDocument(
                sceneId,
                _runId,
                nextSequence,
                savedAtUtc,
                resumeState,
                player,
                metaExperienceEarned,
                combatStatistics,
                route,
                routeCurrentIndex);
        }

        public void CommitSavedCheckpoint(RunSaveDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // Documents from another run are rejected even when their sequence would fit.
            if (document.RunId != _runId)
            {
                throw new InvalidOperationException(
                    "Checkpoint принадлежит другой игровой сессии.");
            }

            long expectedSequence;
            try
            {
                expectedSequence = checked(_checkpointSequence + 1L);
            }
            catch (OverflowException exception)
            {
                throw new InvalidOperationException(
                    "Номер checkpoint достиг предельного значения.",
                    exception);
            }

            // The document must be exactly one step ahead. Example: with 4 committed, document 5
            // is accepted; committing that same document again then fails because 6 is expected.
            if (document.CheckpointSequence != expectedSequence)
            {
                throw new InvalidOperationException(
                    "Checkpoint нарушает ожидаемую последовательность сохранений.");
            }

            // Counters change only after every check passes, so a rejected document leaves the
            // state untouched.
            _checkpointSequence = document.CheckpointSequence;
            _lastSavedAtUtc = document.SavedAtUtc;
            _lastResumeState = document.ResumeState;
        }

        /// <summary>
        /// No run or sequence check: the loaded document's identity and counters are adopted as
        /// they are, and the next document is numbered from its sequence plus one.
        /// </summary>
        public void Restore(RunSaveDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            _runId = document.RunId;
            _checkpointSequence = document.CheckpointSequence;
            _lastSavedAtUtc = document.SavedAtUtc;
            _lastResumeState = document.ResumeState;
        }

        public RunCheckpointStateSnapshot CaptureSnapshot()
        {
            return new RunCheckpointStateSnapshot(
                _runId,
                _checkpointSequence,
                _lastSavedAtUtc,
                _lastResumeState);
        }
    }

    /// <summary>
    /// Immutable copy of the counters; default(RunCheckpointStateSnapshot) carries Guid.Empty,
    /// sequence 0 and null timestamp and state.
    /// </summary>
    public readonly struct RunCheckpointStateSnapshot
    {
        /// <summary>
        /// The three-argument form leaves LastResumeState null.
        /// </summary>
        public RunCheckpointStateSnapshot(Guid runId, long checkpointSequence, DateTime? lastSavedAtUtc)
            : this(runId, checkpointSequence, lastSavedAtUtc, null)
        {
        }

        public RunCheckpointStateSnapshot(
            Guid runId,
            long checkpointSequence,
            DateTime? lastSavedAtUtc,
            RunSaveResumeState? lastResumeState)
        {
            RunId = runId;
            CheckpointSequence = checkpointSequence;
            LastSavedAtUtc = lastSavedAtUtc;
            LastResumeState = lastResumeState;
        }

        public Guid RunId { get; }
        public long CheckpointSequence { get; }
        public DateTime? LastSavedAtUtc { get; }
        public RunSaveResumeState? LastResumeState { get; }
    }
}
