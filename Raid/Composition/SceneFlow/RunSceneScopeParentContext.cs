/*
 * Resolves a run scene parent identity to a RunLifetimeScope held by RunScopeHost. When that scope
 * is usable, it registers the scope through VContainer's LifetimeScope.EnqueueParent, so scopes
 * created while the returned disposable is alive take it as their parent. TryEnter picks the
 * candidate or the current scope, and TryEnterScope checks readiness before enqueueing.
 */
using Raid.Application.SceneFlow;
using Raid.Composition.Lifetime;
using Raid.Unity.SceneFlow;
using VContainer.Unity;

namespace Raid.Composition.SceneFlow
{
    /// <summary>
    /// Unity-composition adapter для parent identity. Application не видит RunLifetimeScope.
    /// EnqueueParent задает родительский scope для LifetimeScope, создаваемых при загрузке сцены.
    /// </summary>
    public sealed class RunSceneScopeParentContext : ISceneScopeParentContext
    {
        private readonly RunScopeHost _runScopeHost;

        public RunSceneScopeParentContext(RunScopeHost runScopeHost)
        {
            _runScopeHost = runScopeHost ?? throw new System.ArgumentNullException(
                nameof(runScopeHost));
        }

        public bool TryEnter(RunSceneParent runParent, out System.IDisposable parentContext)
        {
            // Cleared first so that every false return leaves the caller with null and nothing to
            // dispose.
            parentContext = null;

            switch (runParent)
            {
                case RunSceneParent.CandidateRun:
                    // Short-circuits: when the host has no candidate, nothing is enqueued.
                    return _runScopeHost.TryGetCandidate(out var candidate) &&
                        TryEnterScope(candidate, out parentContext);

                case RunSceneParent.CurrentRun:
                    return _runScopeHost.TryGetCurrent(out var current) &&
                        TryEnterScope(current, out parentContext);

                default:
                    // Неизвестная identity никогда не превращается в fallback.
                    return false;
            }
        }

        private static bool TryEnterScope(
            RunLifetimeScope scope,
            out System.IDisposable parentContext)
        {
            parentContext = null;

            // A missing scope, one not yet ready or one already terminated is refused rather than
            // enqueued as parent.
            if (scope == null || !scope.IsReady || scope.IsTerminated)
            {
                return false;
            }

            parentContext = LifetimeScope.EnqueueParent(scope);
            // Success depends on EnqueueParent returning a context; the caller owns it and
            // disposes it to end the parent override.
            return parentContext != null;
        }
    }
}
