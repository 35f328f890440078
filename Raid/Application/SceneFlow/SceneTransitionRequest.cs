/*
 * Validated request to move to a target scene, recording which run the scene belongs to; only
 * CandidateRun and CurrentRun are accepted as the run parent, and any other RunSceneParent value
 * throws.
 */
using System;

namespace Raid.Application.SceneFlow
{
    public readonly struct SceneTransitionRequest
    {
        public SceneTransitionRequest(SceneId targetSceneId, RunSceneParent runParent)
        {
            if (!targetSceneId.IsInitialized)
            {
                throw new ArgumentException(
                    "Целевая сцена должна быть инициализирована.",
                    nameof(targetSceneId));
            }

            if (!IsSupportedRunParent(runParent))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(runParent),
                    runParent,
                    "Родитель Run-сцены должен быть указан явно.");
            }

            TargetSceneId = targetSceneId;
            RunParent = runParent;
        }

        /// <summary>
        /// Re-checks both constructor rules instead of storing a flag, so an instance that skipped
        /// the constructor reports false when its values fail them.
        /// </summary>
        public bool IsInitialized =>
            TargetSceneId.IsInitialized && IsSupportedRunParent(RunParent);

        public SceneId TargetSceneId { get; }
        public RunSceneParent RunParent { get; }

        private static bool IsSupportedRunParent(RunSceneParent runParent)
        {
            return runParent == RunSceneParent.CandidateRun ||
                   runParent == RunSceneParent.CurrentRun;
        }
    }
}
