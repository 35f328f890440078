/*
 * Holds up to three generations of the run scope, candidate, current and retired, each created
 * from the run prefab as a child of the app scope. A switch runs CreateCandidate or
 * PrepareCandidateCheckpointState, then the Restore and InitializeCandidateRoute calls that fill
 * the new container, then CommitCandidate, which moves the old current to retired, then
 * TerminateRetired. DiscardCandidate abandons a candidate instead. Queries and captures resolve
 * singletons from the current generation's container, and most public methods throw
 * ObjectDisposedException once the host is disposed.
 */
using System;
using Raid.Application.MetaProgression;
using Raid.Application.Save;
using Raid.Application.SceneFlow;
using Raid.Gameplay.MetaProgression;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Statistics;
using VContainer;
using VContainer.Unity;

namespace Raid.Composition.Lifetime
{
    /// <summary>
    /// Управляет lifetime-поколениями RunScope между его корневым контекстом и
    /// scene scopes текущей run-сцены.
    ///
    /// Host не является MonoBehaviour и не содержит глобального состояния.
    /// Процесс Unity может владеть несколькими концурентными host-экземплярами,
    /// например во время тестов. Корневой экземпляр хранится в AppLifetimeScope.
    /// Host не заменяет checkpoint state или restored snapshot.
    /// </summary>
    public sealed class RunScopeHost : IRunSessionHost, IDisposable
    {
        /// <summary>
        /// These names are given to the scope GameObjects as they move between slots, so the
        /// hierarchy shows which generation each one is.
        /// </summary>
        private const string CandidateScopeName = "Run (Candidate)";
        private const string CurrentScopeName = "Run (Current)";
        private const string RetiredScopeName = "Run (Retired)";

        private readonly AppLifetimeScope _appScope;
        private readonly RunLifetimeScope _runScopePrefab;

        /// <summary>
        /// Each slot holds at most one scope. A new candidate needs both the candidate and the
        /// retired slot empty, so at most three generations exist at once.
        /// </summary>
        private RunLifetimeScope _currentScope;
        private RunLifetimeScope _candidateScope;
        private RunLifetimeScope _retiredScope;
        private bool _isDisposed;

        /// <summary>
        /// The host creates scopes only from this one prefab, under this one app scope.
        /// </summary>
        public RunScopeHost(
            AppLifetimeScope appScope,
            RunLifetimeScope runScopePrefab)
        {
            if (appScope == null)
            {
                throw new ArgumentNullException(nameof(appScope));
            }

            _appScope = appScope;

            if (runScopePrefab == null)
            {
                throw new ArgumentNullException(nameof(runScopePrefab));
            }

            _runScopePrefab = runScopePrefab;
        }

        /// <summary>
        /// These flags only read the references and do not check disposal.
        /// </summary>
        public bool HasCurrent => _currentScope != null;
        public bool HasCandidate => _candidateScope != null;
        public bool HasRetired => _retiredScope != null;

        /// <summary>
        /// Создаёт и строит кандидат. Текущий поколение и retired сохраняются.
        /// Промежуточный кандидат нельзя создавать поверх неподтверждённого или
        /// ждущего завершения retired-поколения.
        /// </summary>
        public RunLifetimeScope CreateCandidate()
        {
            EnsureNotDisposed();

            if (_candidateScope != null)
            {
                throw new InvalidOperationException("Кандидат Run Scope уже существует.");
            }

            // A retired generation still waiting blocks a new candidate, so a second switch cannot
            // start until TerminateRetired has finished the previous one.
            if (_retiredScope != null)
            {
                throw new InvalidOperationException(
                    "Предыдущая замена Run Scope ещё не завершена.");
            }

            // The app scope is the parent, so the run container can resolve registrations made at
            // app level.
            var candidate = _appScope.CreateChildFromPrefab(_runScopePrefab);

            // IsReady is false when the build callback never ran. The half-built scope is
            // terminated before throwing, so none is left outside the slots.
            if (!candidate.IsReady)
            {
                candidate.Terminate();
                throw new InvalidOperationException(
                    "Созданный Run Scope не построил контейнер. Проверьте активность prefab и настройку Auto Run.");
            }

            candidate.name = CandidateScopeName;
            _candidateScope = candidate;
            return candidate;
        }

        /// <summary>
        /// Делает кандидат текущим поколением. Предыдущий current целиком переходит
        /// в retired-ожидание и ещё не отменяется на этом шаге.
        /// </summary>
        public RunLifetimeScope CommitCandidate()
        {
            EnsureNotDisposed();

            if (_candidateScope == null)
            {
                throw new InvalidOperationException("Кандидат Run Scope отсутствует.");
            }

            // Commit is refused while a retired generation is still waiting, because the retired
            // slot is about to receive the current one.
            if (_retiredScope != null)
            {
                throw new InvalidOperationException("Предыдущий Run Scope ещё не завершён.");
            }

            // Example: with current A and candidate B, afterwards current is B, retired is A and
            // candidate is empty. On the first commit current was null, so retired stays empty and
            // there is nothing to terminate.
            var candidate = _candidateScope;
            var previous = _currentScope;
            _candidateScope = null;
            _currentScope = candidate;
            // The previous generation is not cancelled here; it keeps running until
            // TerminateRetired.
            _retiredScope = previous;

            _currentScope.name = CurrentScopeName;
            if (_retiredScope != null)
            {
                _retiredScope.name = RetiredScopeName;
            }

            return _currentScope;
        }

        /// <summary>
        /// The interface form drops the returned scope for callers that only see IRunSessionHost.
        /// </summary>
        void IRunSessionHost.CommitCandidate()
        {
            CommitCandidate();
        }

        /// <summary>
        /// Терминирует кандидат и очищает ссылку, если кандидат существует.
        /// </summary>
        public void DiscardCandidate()
        {
            EnsureNotDisposed();

            // The slot is cleared before termination. With no candidate, TerminateScope gets null
            // and does nothing, so discarding twice is harmless.
            var candidate = _candidateScope;
            _candidateScope = null;

            TerminateScope(candidate);
        }

        /// <summary>
        /// Restore methods write into the candidate before commit, so the restored state is already
        /// in place when that candidate becomes current.
        /// </summary>
        public void RestoreCandidatePlayerState(RunPlayerSaveDocument player)
        {
            EnsureNotDisposed();

            if (player == null)
            {
                throw new ArgumentNullException(nameof(player));
            }

            if (_candidateScope == null)
            {
                throw new InvalidOperationException("Candidate Run Scope отсутствует.");
            }

            ResolvePlayerCheckpointBridge(_candidateScope).Restore(player);
        }

        public void RestoreCandidateMetaProgressionState(long experienceEarnedTotal)
        {
            EnsureNotDisposed();

            // Zero is accepted and only negative totals are rejected; this check runs before the
            // candidate check.
            if (experienceEarnedTotal < 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(experienceEarnedTotal));
            }

            if (_candidateScope == null)
            {
                throw new InvalidOperationException("Candidate Run Scope отсутствует.");
            }

            var bridge = ResolveRunMetaProgressionStateBridge(_candidateScope);
            bridge.RestoreExperienceEarnedTotal(experienceEarnedTotal);
        }

        private static IRunMetaProgressionStateBridge ResolveRunMetaProgressionStateBridge(
            RunLifetimeScope scope)
        {
            if (scope == null)
            {
                throw new ArgumentNullException(nameof(scope));
            }

            // Each Resolve helper repeats this guard, so a scope whose container never built fails
            // with one clear message instead of a null dereference.
            if (!scope.IsReady || scope.Container == null)
            {
                throw new InvalidOperationException(
                    "Run Scope ещё не построил контейнер.");
            }

            return scope.Container.Resolve<IRunMetaProgressionStateBridge>();
        }

        /// <summary>
        /// Терминирует retired-поколение и очищает ссылку. Кандидат и current не
        /// изменяются.
        /// </summary>
        public void TerminateRetired()
        {
            EnsureNotDisposed();

            // Same clear-then-terminate order as DiscardCandidate; with no retired generation it
            // does nothing.
            var retired = _retiredScope;
            _retiredScope = null;

            TerminateScope(retired);
        }

        /// <summary>
        /// Unlike Dispose, this leaves the host usable: a later CreateCandidate starts from empty
        /// slots.
        /// </summary>
        public void TerminateAll()
        {
            EnsureNotDisposed();
            TerminateAllCore();
        }

        /// <summary>
        /// Does not check disposal; after Dispose the slots are null, so it simply returns false.
        /// </summary>
        public bool TryGetCurrent(out RunLifetimeScope scope)
        {
            scope = _currentScope;
            return scope != null;
        }

        public bool TryGetCurrentPlayerRunProgressionState(
            out PlayerRunProgressionState state)
        {
            EnsureNotDisposed();

            if (_currentScope == null)
            {
                state = null;
                return false;
            }

            // Resolves from the current container, so each call returns that generation's
            // singleton, not a copy held by the host.
            state = ResolvePlayerRunProgressionState(_currentScope);
            return true;
        }

        public bool TryGetCandidate(out RunLifetimeScope scope)
        {
            scope = _candidateScope;
            return scope != null;
        }

        public bool TryGetRetired(out RunLifetimeScope scope)
        {
            scope = _retiredScope;
            return scope != null;
        }

        /// <summary>
        /// Returns false only when there is no current generation; a current scope whose container
        /// never built makes the resolver throw instead.
        /// </summary>
        public bool TryGetCurrentCheckpointService(out IRunCheckpointService service)
        {
            EnsureNotDisposed();

            if (_currentScope == null)
            {
                service = null;
                return false;
            }

            service = ResolveCheckpointService(_currentScope);
            return true;
        }

        /// <summary>
        /// Creation and resolution in one call. The candidate stays in its slot and must later be
        /// committed or discarded; failures from CreateCandidate propagate.
        /// </summary>
        public RunCheckpointState PrepareCandidateCheckpointState()
        {
            return ResolveCheckpointState(CreateCandidate());
        }

        public void InitializeCandidateRoute(RunRoute route, int currentIndex)
        {
            EnsureNotDisposed();

            if (route == null)
            {
                throw new ArgumentNullException(nameof(route));
            }

            if (_candidateScope == null)
            {
                throw new InvalidOperationException("Candidate Run Scope отсутствует.");
            }

            // currentIndex is not range-checked here and goes to Initialize as given.
            ResolveRunRouteState(_candidateScope).Initialize(route, currentIndex);
        }

        public bool TryGetCurrentRouteNextSceneId(out SceneId sceneId)
        {
            EnsureNotDisposed();

            if (_currentScope == null)
            {
                sceneId = default;
                return false;
            }

            var routeState = ResolveRunRouteState(_currentScope);
            // False when there is no current generation, when the route was never initialized, or
            // when TryGetNext finds no next entry; sceneId is then default.
            if (!routeState.IsInitialized || !routeState.TryGetNext(out var entry))
            {
                sceneId = default;
                return false;
            }

            sceneId = entry.SceneId;
            return true;
        }

        public bool TryGetCurrentRoute(out RunRoute route, out int currentIndex)
        {
            EnsureNotDisposed();

            if (_currentScope == null)
            {
                route = null;
                // -1 marks "no index" on both failure paths; route is null with it.
                currentIndex = -1;
                return false;
            }

            var routeState = ResolveRunRouteState(_currentScope);
            if (!routeState.IsInitialized)
            {
                route = null;
                currentIndex = -1;
                return false;
            }

            route = routeState.Route;
            currentIndex = routeState.CurrentIndex;
            return true;
        }

        public bool CanAdvanceCurrentRouteTo(SceneId sceneId)
        {
            EnsureNotDisposed();

            // An uninitialized id can never match, so it is rejected before anything is resolved.
            if (!sceneId.IsInitialized || _currentScope == null)
            {
                return false;
            }

            var routeState = ResolveRunRouteState(_currentScope);
            // True only when the given scene is exactly the next entry of an initialized route.
            return routeState.IsInitialized &&
                routeState.TryGetNext(out var entry) &&
                entry.SceneId == sceneId;
        }

        public void CommitCurrentRouteAdvance(SceneId sceneId)
        {
            EnsureNotDisposed();

            if (_currentScope == null)
            {
                throw new InvalidOperationException("Current Run Scope отсутствует.");
            }

            // Unlike CanAdvanceCurrentRouteTo, no comparison with the next entry is made here
            // before delegating.
            ResolveRunRouteState(_currentScope).CommitAdvance(sceneId);
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // Set before terminating, so a repeated or re-entrant Dispose returns early.
            _isDisposed = true;
            TerminateAllCore();
        }

        private void TerminateAllCore()
        {
            var candidate = _candidateScope;
            var retired = _retiredScope;
            var current = _currentScope;

            // All references are cleared before any Terminate call, so every slot is empty
            // afterwards and each generation is passed to TerminateScope once.
            _candidateScope = null;
            _retiredScope = null;
            _currentScope = null;

            // Termination order is candidate, then retired, then current.
            TerminateScope(candidate);
            TerminateScope(retired);
            TerminateScope(current);
        }

        private static void TerminateScope(RunLifetimeScope scope)
        {
            // Skips scopes already terminated, for example one whose GameObject was destroyed,
            // since its OnDestroy already set IsTerminated.
            if (scope == null || scope.IsTerminated)
            {
                return;
            }

            scope.Terminate();
        }

        private static IRunCheckpointService ResolveCheckpointService(RunLifetimeScope scope)
        {
            if (scope == null)
            {
                throw new ArgumentNullException(nameof(scope));
            }

            if (!scope.IsReady || scope.Container == null)
            {
                throw new InvalidOperationException(
                    "Run Scope ещё не построил контейнер.");
            }

            return scope.Container.Resolve<IRunCheckpointService>();
        }

        public void RestoreCandidateCombatStatistics(
            RunCombatStatisticsSaveDocument statistics)
        {
            EnsureNotDisposed();

            if (statistics == null)
            {
                throw new ArgumentNullException(nameof(statistics));
            }

            if (_candidateScope == null)
            {
                throw new InvalidOperationException("Candidate Run Scope отсутствует.");
            }

            // Statistics always go to the candidate's bridge, never into the running current
            // generation.
            ResolveRunCombatStatisticsCheckpointBridge(_candidateScope)
                .Restore(statistics);
        }

        private static IRunCombatStatisticsCheckpointBridge
            ResolveRunCombatStatisticsCheckpointBridge(RunLifetimeScope scope)
        {
            if (scope == null)
            {
                throw new ArgumentNullException(nameof(scope));
            }

            if (!scope.IsReady || scope.Container == null)
            {
                throw new InvalidOperationException(
                    "Run Scope ещё не построил контейнер.");
            }

            return scope.Container.Resolve<IRunCombatStatisticsCheckpointBridge>();
        }

        private static RunCheckpointState ResolveCheckpointState(RunLifetimeScope scope)
        {
            if (scope == null)
            {
                throw new ArgumentNullException(nameof(scope));
            }

            if (!scope.IsReady || scope.Container == null)
            {
                throw new InvalidOperationException(
                    "Run Scope ещё не построил контейнер.");
            }

            return scope.Container.Resolve<RunCheckpointState>();
        }

        public bool TryCaptureCurrentCombatStatistics(
            out RunCombatStatisticsSaveDocument statistics)
        {
            EnsureNotDisposed();

            var current = _currentScope;
            if (current == null)
            {
                // With no current generation the out value is still a non-null empty document.
                statistics = RunCombatStatisticsSaveDocument.Empty;
                return false;
            }

            var bridge = current.Container.Resolve<IRunCombatStatisticsCheckpointBridge>();
            // A null capture is replaced by Empty, so callers get a document whenever this returns
            // true.
            statistics = bridge.Capture() ?? RunCombatStatisticsSaveDocument.Empty;
            return true;
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(RunScopeHost));
            }
        }

        public bool TryCaptureCurrentMetaSettlementSource(
            out RunMetaExperienceSettlementSource source)
        {
            EnsureNotDisposed();

            if (_currentScope == null)
            {
                source = default;
                return false;
            }

            // The checkpoint snapshot gives the run id and the last resume state, and the meta
            // bridge gives the experience total. Both come from the same current generation.
            var checkpointService = ResolveCheckpointService(_currentScope);
            var snapshot = checkpointService.CaptureState();
            var metaBridge = ResolveRunMetaProgressionStateBridge(_currentScope);
            long experience = metaBridge.CaptureExperienceEarnedTotal();

            source = new RunMetaExperienceSettlementSource(
                snapshot.RunId,
                experience,
                snapshot.LastResumeState);
            return true;
        }

        private static PlayerRunProgressionState ResolvePlayerRunProgressionState(
            RunLifetimeScope scope)
        {
            if (scope == null)
            {
                throw new ArgumentNullException(nameof(scope));
            }

            if (!scope.IsReady || scope.Container == null)
            {
                throw new InvalidOperationException(
                    "Run Scope ещё не построил контейнер.");
            }

            return scope.Container.Resolve<PlayerRunProgressionState>();
        }

        private static RunMetaProgressionState ResolveRunMetaProgressionState(
            RunLifetimeScope scope)
        {
            if (scope == null)
            {
                throw new ArgumentNullException(nameof(scope));
            }

            if (!scope.IsReady || scope.Container == null)
            {
                throw new InvalidOperationException(
                    "Run Scope ещё не построил контейнер.");
            }

            return scope.Container.Resolve<RunMetaProgressionState>();
        }

        private static RunRouteState ResolveRunRouteState(RunLifetimeScope scope)
        {
            if (scope == null)
            {
                throw new ArgumentNullException(nameof(scope));
            }

            if (!scope.IsReady || scope.Container == null)
            {
                throw new InvalidOperationException(
                    "Run Scope ещё не построил контейнер.");
            }

            return scope.Container.Resolve<RunRouteState>();
        }

        private static IRunPlayerCheckpointBridge ResolvePlayerCheckpointBridge(
            RunLifetimeScope scope)
        {
            if (scope == null)
            {
                throw new ArgumentNullException(nameof(scope));
            }

            if (!scope.IsReady || scope.Container == null)
            {
                throw new InvalidOperationException(
                    "Run Scope ещё не построил контейнер.");
            }

            return scope.Container.Resolve<IRunPlayerCheckpointBridge>();
        }
    }
}
