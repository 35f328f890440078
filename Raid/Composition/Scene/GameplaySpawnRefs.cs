/*
 * Holds the inspector-assigned references and limits for gameplay spawning (a runtime root, one
 * player spawner, a list of enemy spawners, enemy caps, blocking layers and placement attempts)
 * and exposes them read-only. ValidateConfiguration checks them against an expected scene and
 * throws on the first problem it finds. It passes spawner-specific checks to each spawner's own
 * ValidateConfiguration. The getters do no checking, so validation is the only place where missing
 * references, duplicates and non-positive limits are caught.
 */
using Raid.Gameplay.Spawning;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Composition.Scene
{
    [Serializable]
    public sealed class GameplaySpawnRefs
    {
        [SerializeField]
        private Transform _runtimeRoot;

        [SerializeField]
        private PlayerSpawner _playerSpawner;

        /// <summary>
        /// Starts as an empty array, so a fresh instance has no enemy spawners rather than null;
        /// ValidateConfiguration still rejects null if the field is cleared.
        /// </summary>
        [SerializeField]
        private EnemySpawner[] _enemySpawners = Array.Empty<EnemySpawner>();

        /// <summary>
        /// [Min(1)] only clamps values edited in the inspector; EnsurePositive repeats the check at
        /// runtime for values set any other way.
        /// </summary>
        [SerializeField]
        [Min(1)]
        private int _maximumActiveEnemies = 1;

        [SerializeField]
        [Min(1)]
        private int _maximumSpawnsPerTick = 1;

        [SerializeField]
        private LayerMask _spawnBlockingLayers;

        [SerializeField]
        [Min(1)]
        private int _placementAttempts = 8;

        public Transform RuntimeRoot => _runtimeRoot;

        public PlayerSpawner PlayerSpawner => _playerSpawner;

        /// <summary>
        /// The backing array is returned as the list itself, with no copy.
        /// </summary>
        public IReadOnlyList<EnemySpawner> EnemySpawners => _enemySpawners;

        public int MaximumActiveEnemies => _maximumActiveEnemies;

        public int MaximumSpawnsPerTick => _maximumSpawnsPerTick;

        public LayerMask SpawnBlockingLayers => _spawnBlockingLayers;

        public int PlacementAttempts => _placementAttempts;

        /// <summary>
        /// Checks run in a fixed order (scene, runtime root, player spawner, enemy spawners,
        /// limits), and the first failure throws. An invalid scene throws ArgumentException; every
        /// other problem throws InvalidOperationException.
        /// </summary>
        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException(
                    "Ожидаемая Unity-сцена должна быть валидной.",
                    nameof(expectedScene));
            }

            ValidateSceneTransform(_runtimeRoot, expectedScene, "Runtime root");

            if (_playerSpawner == null)
            {
                throw new InvalidOperationException("Gameplay spawn refs не содержит PlayerSpawner.");
            }

            _playerSpawner.ValidateConfiguration(expectedScene);

            if (_enemySpawners == null)
            {
                throw new InvalidOperationException("Массив EnemySpawner не назначен.");
            }

            // With the same spawner at indexes 0 and 2, Add returns false at index 2 and the
            // duplicate error names that spawner.
            var uniqueSpawners = new HashSet<EnemySpawner>();
            for (int index = 0; index < _enemySpawners.Length; index++)
            {
                EnemySpawner spawner = _enemySpawners[index];
                // Unity's overloaded == also treats destroyed spawners as null, so they fail here
                // too.
                if (spawner == null)
                {
                    throw new InvalidOperationException(
                        $"EnemySpawner с индексом {index} не назначен.");
                }

                if (!uniqueSpawners.Add(spawner))
                {
                    throw new InvalidOperationException(
                        $"EnemySpawner '{spawner.name}' указан повторно.");
                }

                // A spawner reaches its own validation only after passing the null and duplicate
                // checks.
                spawner.ValidateConfiguration(expectedScene);
            }

            EnsurePositive(_maximumActiveEnemies, "Общий лимит активных врагов");
            EnsurePositive(_maximumSpawnsPerTick, "Лимит создания врагов за Tick");
            EnsurePositive(_placementAttempts, "Количество попыток placement");
        }

        private static void ValidateSceneTransform(
            Transform target,
            UnityEngine.SceneManagement.Scene expectedScene,
            string referenceName)
        {
            if (target == null)
            {
                throw new InvalidOperationException($"{referenceName} не назначен.");
            }

            // A transform that lives in any other scene fails, including objects moved to the
            // DontDestroyOnLoad scene.
            if (target.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"{referenceName} должен находиться в ожидаемой Unity-сцене.");
            }
        }

        /// <summary>
        /// Zero and negative values both fail.
        /// </summary>
        private static void EnsurePositive(int value, string valueName)
        {
            if (value <= 0)
            {
                throw new InvalidOperationException($"{valueName} должен быть больше нуля.");
            }
        }
    }
}
