/*
 * Validated checkpoint of a run. The full constructor checks the scene id, run id, sequence,
 * timestamp, resume state, meta experience, the three required objects and the route position,
 * throwing on the first failure, and only then assigns the scalar fields. The shorter overloads
 * all chain to it, filling in RoomEntry, the Uninitialized player, zero meta experience and empty
 * combat statistics where a value is not passed. FormatVersion is never taken from the caller; it
 * is always RunSaveFormat.CurrentVersion. The entry at RouteCurrentIndex must carry the same
 * SceneId as the checkpoint.
 */
using System;
using Raid.Application.SceneFlow;

namespace Raid.Application.Save
{
    /// <summary>
    /// Checkpoint-документ сессии предметной Arena-прогрессии v10.
    /// Документ хранит SceneId, состояние игрока, маршрут, статистику
    /// И Meta EXP; сам checkpoint не является Meta-источником.
    /// </summary>
    public sealed class RunSaveDocument
    {
        public RunSaveDocument(
            SceneId sceneId,
            Guid runId,
            long checkpointSequence,
            DateTime savedAtUtc,
            RunRoute route,
            int routeCurrentIndex)
            : this(
                sceneId,
                runId,
                checkpointSequence,
                savedAtUtc,
                RunSaveResumeState.RoomEntry,
                RunPlayerSaveDocument.Uninitialized,
                0L,
                RunCombatStatisticsSaveDocument.Empty,
                route,
                routeCurrentIndex)
        {
        }

        public RunSaveDocument(
            SceneId sceneId,
            Guid runId,
            long checkpointSequence,
            DateTime savedAtUtc,
            RunSaveResumeState resumeState,
            RunRoute route,
            int routeCurrentIndex)
            : this(
                sceneId,
                runId,
                checkpointSequence,
                savedAtUtc,
                resumeState,
                RunPlayerSaveDocument.Uninitialized,
                0L,
                RunCombatStatisticsSaveDocument.Empty,
                route,
                routeCurrentIndex)
        {
        }

        public RunSaveDocument(
            SceneId sceneId,
            Guid runId,
            long checkpointSequence,
            DateTime savedAtUtc,
            RunSaveResumeState resumeState,
            RunPlayerSaveDocument player,
            RunRoute route,
            int routeCurrentIndex)
            : this(
                sceneId,
                runId,
                checkpointSequence,
                savedAtUtc,
                resumeState,
                player,
                0L,
                RunCombatStatisticsSaveDocument.Empty,
                route,
                routeCurrentIndex)
        {
        }

        public RunSaveDocument(
            SceneId sceneId,
            Guid runId,
            long checkpointSequence,
            DateTime savedAtUtc,
            RunSaveResumeState resumeState,
            RunPlayerSaveDocument player,
            long metaExperienceEarned,
            RunRoute route,
            int routeCurrentIndex)
            : this(
                sceneId,
                runId,
                checkpointSequence,
                savedAtUtc,
                resumeState,
                player,
                metaExperienceEarned,
                RunCombatStatisticsSaveDocument.Empty,
                route,
                routeCurrentIndex)
        {
        }

        public RunSaveDocument(
            SceneId sceneId,
            Guid runId,
            long checkpointSequence,
            DateTime savedAtUtc,
            RunSaveResumeState resumeState,
            RunPlayerSaveDocument player,
            long metaExperienceEarned,
            RunCombatStatisticsSaveDocument combatStatistics,
            RunRoute route,
            int routeCurrentIndex)
        {
            // Checks run in this order, so with several bad arguments the earliest check decides
            // the exception. A null player, statistics or route is only reported once all scalar
            // checks pass.
            if (!sceneId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор сцены должен быть инициализирован.",
                    nameof(sceneId));
            }

            // Guid.Empty is rejected, so a run id must be a real value such as one from
            // Guid.NewGuid().
            if (runId == Guid.Empty)
            {
                throw new ArgumentException(
                    "Идентификатор сессии не может быть пустым.",
                    nameof(runId));
            }

            // Zero is allowed; only negative sequence numbers throw.
            if (checkpointSequence < 0L)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(checkpointSequence),
                    "Номер checkpoint не может быть отрицательным.");
            }

            // A Local or Unspecified DateTime is rejected even when its value is correct, so
            // callers must build it with DateTimeKind.Utc, for example through DateTime.UtcNow.
            if (savedAtUtc.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException(
                    "Время сохранения должно быть указано в UTC.",
                    nameof(savedAtUtc));
            }

            // A UTC DateTime with zero ticks, such as new DateTime(0, DateTimeKind.Utc), passes
            // the Kind check, so zero ticks are rejected here separately.
            if (savedAtUtc.Ticks <= 0L)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(savedAtUtc),
                    "Время сохранения должно быть корректным.");
            }

            // Only the three listed states are accepted; any other integer cast into the enum
            // throws.
            if (resumeState != RunSaveResumeState.RoomEntry &&
                resumeState != RunSaveResumeState.DeathPending &&
                resumeState != RunSaveResumeState.CompletedPending)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(resumeState),
                    resumeState,
                    "Неизвестное состояние восстановления.");
            }

            if (metaExperienceEarned < 0L)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(metaExperienceEarned),
                    metaExperienceEarned,
                    "Run Meta Experience не может быть отрицательным.");
            }

            // A player whose IsInitialized is false is accepted, which the shorter overloads rely
            // on when they pass RunPlayerSaveDocument.Uninitialized.
            Player = player ??
                throw new ArgumentNullException(nameof(player));
            CombatStatistics = combatStatistics ??
                throw new ArgumentNullException(nameof(combatStatistics));
            Route = route ??
                throw new ArgumentNullException(nameof(route));

            // The index must fall inside the route, so an empty route fails for any index; with
            // three entries, 0 to 2 pass and 3 throws.
            if (routeCurrentIndex < 0 ||
                routeCurrentIndex >= route.Entries.Count)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(routeCurrentIndex),
                    routeCurrentIndex,
                    "Текущий индекс находится за границами маршрута.");
            }

            // The checkpoint's scene must be the scene at the current route position; for example,
            // index 2 requires Route.Entries[2].SceneId to equal sceneId.
            if (route.Entries[routeCurrentIndex].SceneId != sceneId)
            {
                throw new ArgumentException(
                    "SceneId checkpoint не совпадает с текущей сценой маршрута.",
                    nameof(sceneId));
            }

            // Always the current format version; nothing here converts or accepts an older value.
            FormatVersion = RunSaveFormat.CurrentVersion;
            SceneId = sceneId;
            RunId = runId;
            CheckpointSequence = checkpointSequence;
            SavedAtUtc = savedAtUtc;
            ResumeState = resumeState;
            MetaExperienceEarned = metaExperienceEarned;
            // RouteCurrentIndex is stored only after it has been checked against this route.
            RouteCurrentIndex = routeCurrentIndex;
        }

        public RunPlayerSaveDocument Player { get; }

        public long MetaExperienceEarned { get; }

        public RunCombatStatisticsSaveDocument CombatStatistics { get; }

        public RunRoute Route { get; }

        public int RouteCurrentIndex { get; }

        public int FormatVersion { get; }

        public SceneId SceneId { get; }

        public Guid RunId { get; }

        public long CheckpointSequence { get; }

        public DateTime SavedAtUtc { get; }

        public RunSaveResumeState ResumeState { get; }
    }
}
