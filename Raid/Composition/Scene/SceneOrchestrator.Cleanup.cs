using System;
using System.Collections.Generic;
using Raid.Composition.Gameplay.Tutorial;

namespace Raid.Composition.Scene
{
    public sealed partial class SceneOrchestrator
    {
        /// <summary>
        /// Tears the scene-local runtime down in the reverse of Start's order. Runs once; every
        /// step runs even after a failed one, and the failures are returned for the caller to
        /// report. Safe after a partial Start: each step skips what was never bound.
        /// </summary>
        private List<Exception> CleanupSceneRuntime()
        {
            var cleanupFailures = new List<Exception>();
            if (_isSceneRuntimeCleanedUp)
            {
                return cleanupFailures;
            }

            _isSceneRuntimeCleanedUp = true;

            TutorialSceneController tutorial = _sceneRefs.Tutorial;
            if (tutorial != null)
            {
                TryDisposeStep(tutorial.Dispose, cleanupFailures);
            }

            TryDisposeStep(_runOverviewController.Dispose, cleanupFailures);
            TryDisposeStep(_playerHudController.Dispose, cleanupFailures);
            TryDisposeStep(_runCardRewardSceneService.Dispose, cleanupFailures);
            TryDisposeStep(_runCardSelectionController.Dispose, cleanupFailures);
            TryDisposeStep(_runCardProgressionApplicationService.Dispose, cleanupFailures);
            TryDisposeStep(_roomExitOrchestrator.Dispose, cleanupFailures);
            TryDisposeStep(UnbindRoomHazards, cleanupFailures);
            TryDisposeStep(_worldRunner.Close, cleanupFailures);
            if (_sceneRefs.MetaAltar != null)
            {
                TryDisposeStep(_sceneRefs.MetaAltar.Unbind, cleanupFailures);
            }

            TryDisposeStep(_playerInteractionSceneService.Dispose, cleanupFailures);
            TryDisposeStep(_sceneParallaxService.Dispose, cleanupFailures);
            TryDisposeStep(_sceneGameplayObjectCoordinator.Dispose, cleanupFailures);
            // Enemies go before the player: their runtimes still hold the player as a target.
            TryDisposeStep(_enemySpawnOrchestrator.Dispose, cleanupFailures);
            TryDisposeStep(_playerSpawnOrchestrator.Dispose, cleanupFailures);
            TryDisposeStep(_sceneRefs.BloodCrystals.Dispose, cleanupFailures);
            TryDisposeStep(_sceneRefs.Explosives.Dispose, cleanupFailures);
            TryDisposeStep(_sceneRefs.HomingProjectiles.Dispose, cleanupFailures);
            TryDisposeStep(_sceneRefs.Projectiles.Dispose, cleanupFailures);

            // The audio services exist only if Start reached InitializeAudio.
            if (_sceneAudioTrackService != null)
            {
                TryDisposeStep(_sceneAudioTrackService.Dispose, cleanupFailures);
            }

            if (_sceneSoundService != null)
            {
                TryDisposeStep(_sceneSoundService.Dispose, cleanupFailures);
            }

            TryDisposeStep(_sceneLightingService.Dispose, cleanupFailures);
            return cleanupFailures;
        }
    }
}
