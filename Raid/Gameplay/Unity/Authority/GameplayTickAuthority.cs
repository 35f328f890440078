/*
 * Decides whether gameplay in one scene may advance. The constructor captures the owner scene, the
 * app run coordinator, the freeze switch and the scene lifetime. CanTick combines them on each
 * read. It returns false when the lifetime is cancelled or disposed, the game is frozen, the app
 * is not in the Run state, or the owner scene is not both loaded and active.
 */
using System;
using Raid.Application.Lifetime;
using Raid.Application.Run;
using Raid.Application.Freeze;
using UnityEngine.SceneManagement;

namespace Raid.Gameplay.Unity.Authority
{
    public sealed class GameplayTickAuthority
    {
        private readonly UnityEngine.SceneManagement.Scene _ownerScene;
        private readonly AppRunCoordinator _appRunCoordinator;
        private readonly IGameFreeze _gameFreeze;
        private readonly SceneLifetime _sceneLifetime;

        public GameplayTickAuthority(
            UnityEngine.SceneManagement.Scene ownerScene,
            AppRunCoordinator appRunCoordinator,
            IGameFreeze gameFreeze,
            SceneLifetime sceneLifetime)
        {
            if (!ownerScene.IsValid())
            {
                throw new ArgumentException(
                    "Сцена-владелец должна быть валидной.",
                    nameof(ownerScene));
            }

            _ownerScene = ownerScene;
            _appRunCoordinator =
                appRunCoordinator ??
                throw new ArgumentNullException(
                    nameof(appRunCoordinator));
            _gameFreeze =
                gameFreeze ??
                throw new ArgumentNullException(
                    nameof(gameFreeze));
            _sceneLifetime =
                sceneLifetime ??
                throw new ArgumentNullException(
                    nameof(sceneLifetime));
        }

        public bool CanTick
        {
            get
            {
                // The cheap state checks run first, and the scene manager is queried only when
                // every one of them passes.
                if (_sceneLifetime.IsCancellationRequested ||
                    _sceneLifetime.IsDisposed ||
                    _gameFreeze.IsFrozen ||
                    _appRunCoordinator.State != AppRunState.Run ||
                    !_ownerScene.isLoaded)
                {
                    return false;
                }

                UnityEngine.SceneManagement.Scene activeScene =
                    SceneManager.GetActiveScene();

                // Comparing handles means the owner scene must be the active scene, not just one
                // of several loaded scenes.
                return activeScene.IsValid() &&
                       activeScene.isLoaded &&
                       activeScene.handle == _ownerScene.handle;
            }
        }
    }
}
