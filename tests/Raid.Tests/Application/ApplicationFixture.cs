/*
 * Builds a throwaway environment for the application tests: a unique folder under the system temp
 * path holding the run save store and the meta progression files. Over it sits a run save
 * repository whose validator knows only five scenes, one effect and one card, plus factories for a
 * fixed route and a RoomA checkpoint document whose contents pass those catalogs.
 * RecordingSceneFlow completes every transition at once and numbers handles from one shared
 * counter. RecordingRunSessionHost records the prepare, commit and discard steps and keeps what
 * each restore hands it. Dispose deletes the folder with everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.MetaProgression;
using Raid.Application.Save;
using Raid.Application.SceneFlow;
using Raid.Core.Results;
using Raid.Infrastructure.MetaProgression;
using Raid.Infrastructure.Save;

namespace Raid.Tests.Application
{
    /// <summary>
    /// A temporary folder plus the application parts the program joins over it, with the
    /// scene, effect and card catalogs replaced by small fixed ones.
    /// </summary>
    internal sealed class ApplicationFixture : IDisposable
    {
        public static readonly SceneId Start = new SceneId("Start");
        public static readonly SceneId Tutorial = new SceneId("Tutorial");
        public static readonly SceneId RoomA = new SceneId("RoomA");
        public static readonly SceneId RoomB = new SceneId("RoomB");
        public static readonly SceneId Boss = new SceneId("Boss");
        /// <summary>
        /// The only effect id EffectCatalog accepts, and the one used by CreatePlayer's single
        /// effect.
        /// </summary>
        public static readonly Guid PoisonEffectId = new Guid("6f1c2a52-8d7e-4e55-9a3b-1f2e3d4c5b6a");

        public ApplicationFixture()
        {
            // A new GUID in "N" format (32 hex digits, no hyphens) gives each fixture its own
            // folder, so fixtures never read each other's saves.
            Root = Path.Combine(Path.GetTempPath(), "raid-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            // Saves go to Root/Raid/Saves, while the meta progression repository is given Root
            // itself.
            SaveDirectory = Path.Combine(Root, "Raid", "Saves");
            Repository = new RunSaveRepository(
                new FileRunSaveStore(SaveDirectory),
                new NewtonsoftRunSaveSerializer(),
                new RunSaveValidator(new SceneCatalog(), new EffectCatalog(), new CardCatalog()));
            MetaState = new MetaProgressionState();
            Meta = new MetaProgressionCoordinator(MetaState, new FileMetaProgressionRepository(Root));
        }

        public string Root { get; }

        public string SaveDirectory { get; }

        public string RunSavePath => Path.Combine(SaveDirectory, "run.json");

        public RunSaveRepository Repository { get; }

        public MetaProgressionState MetaState { get; }

        public MetaProgressionCoordinator Meta { get; }

        /// <summary>
        /// One location holding RoomA and RoomB, followed by the Boss scene. withTutorial adds the
        /// Tutorial scene and the tutorial.completed interaction id to the definition.
        /// </summary>
        public static RunRouteDefinition CreateRouteDefinition(bool withTutorial = false)
        {
            var location = new RunRouteLocationDefinition(
                SceneLocationId.Location01,
                1,
                1,
                new[]
                {
                    new RunRouteRoomDefinition(RoomA, 1, false),
                    new RunRouteRoomDefinition(RoomB, 1, false)
                },
                Boss);
            return withTutorial
                ? new RunRouteDefinition(Start, new[] { location }, 2, Tutorial,
                    new Raid.Core.Narrative.NarrativeInteractionId("tutorial.completed"))
                : new RunRouteDefinition(Start, new[] { location });
        }

        public static RunRoute CreateRoute()
        {
            // The entries run Start, RoomA, Boss in that order, which puts RoomA at index 1, the
            // route index CreateDocument passes last.
            return new RunRoute(7u, new[]
            {
                new RunRouteEntry(Start, SceneLocationId.None, RunRouteEntryKind.Start),
                new RunRouteEntry(RoomA, SceneLocationId.Location01, RunRouteEntryKind.Room),
                new RunRouteEntry(Boss, SceneLocationId.Location01, RunRouteEntryKind.Boss)
            });
        }

        public static RunPlayerSaveDocument CreatePlayer(float health)
        {
            // Six card slots, with card.blade in slot 0 and the rest empty, which is the one
            // placement CardCatalog.CanEquip allows. There is also one flat MaxHealth modifier and
            // one poison effect.
            return new RunPlayerSaveDocument(
                health,
                2,
                new[] { "card.blade", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty },
                new[] { new RunPlayerStatModifierSaveDocument(RunPlayerStatId.MaxHealth, RunPlayerStatModifierMode.Flat, 10f) },
                new[] { new RunPlayerEffectSaveDocument(PoisonEffectId, 2, 3f, 0.25d) });
        }

        /// <summary>
        /// A room-entry checkpoint at RoomA (route index 1).
        /// </summary>
        public static RunSaveDocument CreateDocument(Guid runId, long sequence, float health, long metaExperience)
        {
            // Only the run id, sequence, health and meta experience vary between calls. The scene,
            // UTC timestamp, RoomEntry resume state, combat statistics and route with index 1 are
            // fixed.
            return new RunSaveDocument(
                RoomA,
                runId,
                sequence,
                new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc),
                RunSaveResumeState.RoomEntry,
                CreatePlayer(health),
                metaExperience,
                new RunCombatStatisticsSaveDocument(3, 1, 0, 0, 0, 120f, 30f),
                CreateRoute(),
                1);
        }

        public void Dispose()
        {
            // Deletes recursively; Directory.Delete throws if Root is already gone, so a fixture
            // is disposed only once.
            Directory.Delete(Root, true);
        }

        internal sealed class SceneCatalog : ISceneCatalog
        {
            private readonly HashSet<SceneId> _gameplayScenes = new HashSet<SceneId> { Start, Tutorial, RoomA, RoomB, Boss };

            public SceneId ApplicationSceneId => new SceneId("App");

            /// <summary>
            /// Contains also accepts the App scene, while IsGameplayScene accepts only the five
            /// gameplay scenes.
            /// </summary>
            public bool Contains(SceneId sceneId) => sceneId == ApplicationSceneId || _gameplayScenes.Contains(sceneId);

            public bool IsGameplayScene(SceneId sceneId) => _gameplayScenes.Contains(sceneId);
        }

        private sealed class EffectCatalog : IRunPlayerEffectSaveCatalog
        {
            public bool TryGet(Guid effectId, out RunPlayerEffectSaveDefinitionInfo definition)
            {
                // The definition is filled for any id, but only the poison id returns true.
                definition = new RunPlayerEffectSaveDefinitionInfo(5f, 3, true, 1f);
                return effectId == PoisonEffectId;
            }
        }

        private sealed class CardCatalog : IRunPlayerCardSaveCatalog
        {
            /// <summary>
            /// Any other card, or card.blade in any other slot, is refused.
            /// </summary>
            public bool CanEquip(string cardId, int slotIndex) => cardId == "card.blade" && slotIndex == 0;
        }
    }

    /// <summary>
    /// Scene flow that succeeds at once and records each request.
    /// </summary>
    internal sealed class RecordingSceneFlow : ISceneFlow
    {
        /// <summary>
        /// The transition ids and handles share this counter. The first TransitionAsync uses 1 for
        /// its id and source handle and 2 for the target handle, leaving 3 for the next call.
        /// </summary>
        private long _nextInstance = 1;

        public List<SceneTransitionRequest> Requests { get; } = new List<SceneTransitionRequest>();

        public Task<Result<SceneTransitionResult, SceneTransitionFailure>> TransitionAsync(
            SceneTransitionRequest request,
            CancellationToken cancellationToken)
        {
            // Recorded before the result is built, so Requests keeps every target in call order.
            Requests.Add(request);
            var result = new SceneTransitionResult(
                new SceneTransitionId(_nextInstance),
                new SceneHandle(new SceneId("App"), _nextInstance++),
                new SceneHandle(request.TargetSceneId, _nextInstance++),
                SceneTransitionCompletion.Completed);
            return Task.FromResult(Result<SceneTransitionResult, SceneTransitionFailure>.Success(result));
        }

        public Task<Result<SceneTransitionResult, SceneTransitionFailure>> ReturnToHostAsync(
            CancellationToken cancellationToken,
            SceneTransitionCommitAction commitAction = null)
        {
            // The commit action runs synchronously before the result is built. This path is not
            // added to Requests, so SceneBackend in AppRunTests keeps reporting the last scene
            // entered.
            commitAction?.Invoke();
            // The source handle is always named Gameplay, whatever scene was entered.
            var result = new SceneTransitionResult(
                new SceneTransitionId(_nextInstance),
                new SceneHandle(new SceneId("Gameplay"), _nextInstance++),
                new SceneHandle(new SceneId("App"), _nextInstance++),
                SceneTransitionCompletion.Completed);
            return Task.FromResult(Result<SceneTransitionResult, SceneTransitionFailure>.Success(result));
        }
    }

    /// <summary>
    /// Session host that keeps the candidate's restored parts and records the generation steps.
    /// </summary>
    internal sealed class RecordingRunSessionHost : IRunSessionHost
    {
        public RunCheckpointState CandidateCheckpoint { get; private set; }

        public int CandidateRouteIndex { get; private set; }

        public RunPlayerSaveDocument CandidatePlayer { get; private set; }

        public long? CandidateMetaExperience { get; private set; }

        public List<string> Steps { get; } = new List<string>();

        public bool HasCurrent { get; private set; }

        /// <summary>
        /// Never has a settlement source, so there is no current run to settle from.
        /// </summary>
        public bool TryCaptureCurrentMetaSettlementSource(out RunMetaExperienceSettlementSource source)
        {
            source = default;
            return false;
        }

        /// <summary>
        /// Each call records prepare and hands out a new, empty checkpoint state, which
        /// CandidateCheckpoint then exposes.
        /// </summary>
        public RunCheckpointState PrepareCandidateCheckpointState()
        {
            Steps.Add("prepare");
            CandidateCheckpoint = new RunCheckpointState();
            return CandidateCheckpoint;
        }

        /// <summary>
        /// Only the index is kept; the route itself is dropped.
        /// </summary>
        public void InitializeCandidateRoute(RunRoute route, int currentIndex) => CandidateRouteIndex = currentIndex;

        /// <summary>
        /// There is no current route: there is never a next scene, no advance is allowed, and
        /// committing one does nothing.
        /// </summary>
        public bool TryGetCurrentRouteNextSceneId(out SceneId sceneId)
        {
            sceneId = default;
            return false;
        }

        public bool CanAdvanceCurrentRouteTo(SceneId sceneId) => false;

        public void CommitCurrentRouteAdvance(SceneId sceneId)
        {
        }

        /// <summary>
        /// Records commit and marks a current run. Nothing here clears HasCurrent again, since
        /// DiscardCandidate only records discard and TerminateAll does nothing.
        /// </summary>
        public void CommitCandidate()
        {
            Steps.Add("commit");
            HasCurrent = true;
        }

        /// <summary>
        /// The restore calls only store their arguments for the tests to check; combat statistics
        /// are not kept.
        /// </summary>
        public void RestoreCandidatePlayerState(RunPlayerSaveDocument player) => CandidatePlayer = player;

        public void RestoreCandidateMetaProgressionState(long experienceEarnedTotal) => CandidateMetaExperience = experienceEarnedTotal;

        public void RestoreCandidateCombatStatistics(RunCombatStatisticsSaveDocument statistics)
        {
        }

        public void DiscardCandidate() => Steps.Add("discard");

        public void TerminateRetired()
        {
        }

        public void TerminateAll()
        {
        }
    }
}
