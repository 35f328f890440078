/*
 * Raw, unvalidated checkpoint record as read from or written to storage. It uses primitive fields
 * where the validated document has value types: an int format version and resume state, string
 * ids, and UTC ticks as a long. Every overload chains down to the ten-argument constructor, which
 * assigns each field as given. Overloads that lack a value supply defaults: resume state 1, the
 * Uninitialized player, zero meta experience, and null combat statistics and route, so readers
 * must expect those two to be null.
 */
namespace Raid.Application.Save
{
    /// <summary>
    /// Сырые данные сохранения Run.
    /// Документ содержит идентификаторы, checkpoint-состояние,
    /// данные игрока, статистику и маршрут.
    /// </summary>
    public sealed class RunSaveData
    {
        /// <summary>
        /// Chains through the six-argument overload with resume state 1, which in turn supplies the
        /// Uninitialized player, no meta experience and no route.
        /// </summary>
        public RunSaveData(
            int formatVersion,
            string sceneId,
            string runId,
            long checkpointSequence,
            long savedAtUtcTicks)
            : this(
                formatVersion,
                sceneId,
                runId,
                checkpointSequence,
                savedAtUtcTicks,
                1)
        {
        }

        public RunSaveData(
            int formatVersion,
            string sceneId,
            string runId,
            long checkpointSequence,
            long savedAtUtcTicks,
            int resumeState)
            : this(
                formatVersion,
                sceneId,
                runId,
                checkpointSequence,
                savedAtUtcTicks,
                resumeState,
                RunPlayerSaveData.Uninitialized)
        {
        }

        /// <summary>
        /// Passes zero meta experience and a null route through the nine-argument overload.
        /// </summary>
        public RunSaveData(
            int formatVersion,
            string sceneId,
            string runId,
            long checkpointSequence,
            long savedAtUtcTicks,
            int resumeState,
            RunPlayerSaveData player)
            : this(
                formatVersion,
                sceneId,
                runId,
                checkpointSequence,
                savedAtUtcTicks,
                resumeState,
                player,
                0L,
                route: null)
        {
        }

        public RunSaveData(
            int formatVersion,
            string sceneId,
            string runId,
            long checkpointSequence,
            long savedAtUtcTicks,
            int resumeState,
            RunPlayerSaveData player,
            RunRouteSaveData route)
            : this(
                formatVersion,
                sceneId,
                runId,
                checkpointSequence,
                savedAtUtcTicks,
                resumeState,
                player,
                0L,
                route)
        {
        }

        /// <summary>
        /// Leaves CombatStatistics null by passing it by name into the ten-argument constructor.
        /// </summary>
        public RunSaveData(
            int formatVersion,
            string sceneId,
            string runId,
            long checkpointSequence,
            long savedAtUtcTicks,
            int resumeState,
            RunPlayerSaveData player,
            long metaExperienceEarned,
            RunRouteSaveData route)
            : this(
                formatVersion,
                sceneId,
                runId,
                checkpointSequence,
                savedAtUtcTicks,
                resumeState,
                player,
                metaExperienceEarned,
                combatStatistics: null,
                route)
        {
        }

        /// <summary>
        /// No argument is checked: nulls, negative counts and any resume state or version value are
        /// stored unchanged.
        /// </summary>
        public RunSaveData(
            int formatVersion,
            string sceneId,
            string runId,
            long checkpointSequence,
            long savedAtUtcTicks,
            int resumeState,
            RunPlayerSaveData player,
            long metaExperienceEarned,
            RunCombatStatisticsSaveData combatStatistics,
            RunRouteSaveData route)
        {
            FormatVersion = formatVersion;
            SceneId = sceneId;
            RunId = runId;
            CheckpointSequence = checkpointSequence;
            SavedAtUtcTicks = savedAtUtcTicks;
            ResumeState = resumeState;
            // Player is null only if a caller passes null explicitly; the overloads without a
            // player parameter supply RunPlayerSaveData.Uninitialized.
            Player = player;
            MetaExperienceEarned = metaExperienceEarned;
            CombatStatistics = combatStatistics;
            Route = route;
        }

        public RunPlayerSaveData Player { get; }
        public long MetaExperienceEarned { get; }
        public RunCombatStatisticsSaveData CombatStatistics { get; }
        public RunRouteSaveData Route { get; }

        public int FormatVersion { get; }

        public string SceneId { get; }

        public string RunId { get; }

        public long CheckpointSequence { get; }

        /// <summary>
        /// Stored as a raw tick count; nothing here checks that it is positive or in range.
        /// </summary>
        public long SavedAtUtcTicks { get; }
        public int ResumeState { get; }
    }
}
