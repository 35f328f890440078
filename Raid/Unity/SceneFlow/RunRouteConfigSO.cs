/*
 * Holds the run route as the inspector edits it, with scene ids kept as plain strings.
 * ValidateConfiguration walks the start scene, the optional tutorial scene, each location's
 * optional boss scene and every room. It requires each named scene to pass the canonical format
 * check and to be a gameplay scene in the given catalog. CreateDefinition turns the same data into
 * a RunRouteDefinition, wrapping strings as SceneId and NarrativeInteractionId and turning blank
 * optional ids into null. CreateDefinition runs none of those checks itself, so
 * ValidateConfiguration is where bad data is caught.
 */
using System;
using System.Collections.Generic;
using Raid.Application.SceneFlow;
using Raid.Core.Narrative;
using UnityEngine;

namespace Raid.Unity.SceneFlow
{
    /// <summary>
    /// Сериализуемая конфигурация маршрута забега: стартовая сцена, необязательный tutorial и
    /// локации с комнатами. Идентификаторы хранятся строками и проверяются по каталогу сцен.
    /// </summary>
    [CreateAssetMenu(fileName = "RunRouteConfig", menuName = "Raid/Scene Flow/Run Route Config")]
    public sealed class RunRouteConfigSO : ScriptableObject
    {
        [SerializeField] private string _startSceneId = string.Empty;
        [SerializeField] private string _tutorialSceneId = string.Empty;
        [SerializeField] private string _tutorialCompletionInteractionId = string.Empty;
        /// <summary>
        /// Min(2) only limits what the inspector accepts; the value is passed to the definition
        /// unchanged.
        /// </summary>
        [SerializeField, Min(2)] private int _validationTargetRouteCount = 2;
        [SerializeField] private RunRouteLocationConfig[] _locations = Array.Empty<RunRouteLocationConfig>();

        /// <summary>
        /// Every scene the route names must be a gameplay scene of the catalog; each room checks
        /// its own fields.
        /// </summary>
        public void ValidateConfiguration(SceneCatalogSO sceneCatalog)
        {
            if (sceneCatalog == null)
            {
                throw new ArgumentNullException(nameof(sceneCatalog));
            }

            // The start scene is checked every time, while tutorial and boss scenes are checked
            // only when their strings are not blank.
            ValidateGameplayScene(sceneCatalog, _startSceneId, "стартовая сцена");
            if (!string.IsNullOrWhiteSpace(_tutorialSceneId))
            {
                ValidateGameplayScene(sceneCatalog, _tutorialSceneId, "tutorial-сцена");
            }

            // A null array is read as a route with no locations.
            RunRouteLocationConfig[] locations = _locations ?? Array.Empty<RunRouteLocationConfig>();
            for (int locationIndex = 0; locationIndex < locations.Length; locationIndex++)
            {
                RunRouteLocationConfig location = locations[locationIndex];
                // Null locations and rooms throw with their index; for example, a null third room
                // in the first location reports location 0, room 2.
                if (location == null)
                {
                    throw new InvalidOperationException($"Run Route содержит пустую локацию с индексом {locationIndex}.");
                }

                if (!string.IsNullOrWhiteSpace(location.BossSceneIdValue))
                {
                    ValidateGameplayScene(sceneCatalog, location.BossSceneIdValue, "сцена босса");
                }

                for (int roomIndex = 0; roomIndex < location.Rooms.Length; roomIndex++)
                {
                    RunRouteRoomConfig room = location.Rooms[roomIndex];
                    if (room == null)
                    {
                        throw new InvalidOperationException(
                            $"Локация с индексом {locationIndex} содержит пустую комнату с индексом {roomIndex}.");
                    }

                    // The room's own field checks run before its scene is looked up in the
                    // catalog.
                    room.ValidateConfiguration(locationIndex, roomIndex);
                    ValidateGameplayScene(sceneCatalog, room.SceneIdValue, "комната");
                }
            }
        }

        public RunRouteDefinition CreateDefinition()
        {
            RunRouteLocationConfig[] locations = _locations ?? Array.Empty<RunRouteLocationConfig>();
            var definitions = new RunRouteLocationDefinition[locations.Length];
            for (int index = 0; index < locations.Length; index++)
            {
                definitions[index] = locations[index].ToDefinition();
            }

            // The tutorial completion interaction id is resolved separately from the tutorial
            // scene, so either one can be set without the other.
            bool hasTutorial = !string.IsNullOrWhiteSpace(_tutorialSceneId);
            return new RunRouteDefinition(
                new SceneId(_startSceneId),
                definitions,
                _validationTargetRouteCount,
                hasTutorial ? new SceneId(_tutorialSceneId) : null,
                string.IsNullOrWhiteSpace(_tutorialCompletionInteractionId)
                    ? null
                    : new NarrativeInteractionId(_tutorialCompletionInteractionId));
        }

        private static void ValidateGameplayScene(SceneCatalogSO sceneCatalog, string sceneIdValue, string role)
        {
            // The format check runs first, so new SceneId is only built from a string that passed
            // it.
            if (!SceneIdFormat.IsCanonical(sceneIdValue))
            {
                throw new InvalidOperationException($"Run Route: {role} содержит неканонический SceneId '{sceneIdValue}'.");
            }

            if (!sceneCatalog.IsGameplayScene(new SceneId(sceneIdValue)))
            {
                throw new InvalidOperationException($"Run Route: {role} '{sceneIdValue}' не является gameplay-сценой каталога.");
            }
        }

        /// <summary>
        /// Serialized location of the route: its id, the regular room count range, the rooms and an
        /// optional boss scene.
        /// </summary>
        [Serializable]
        private sealed class RunRouteLocationConfig
        {
            /// <summary>
            /// Serialized location fields are copied as they are; the minimum and maximum regular
            /// room counts are not compared with each other here.
            /// </summary>
            [SerializeField] private SceneLocationId _location;
            [SerializeField, Min(0)] private int _minRegularRoomCount;
            [SerializeField, Min(0)] private int _maxRegularRoomCount;
            [SerializeField] private RunRouteRoomConfig[] _rooms = Array.Empty<RunRouteRoomConfig>();
            [SerializeField] private string _bossSceneId = string.Empty;

            /// <summary>
            /// Both accessors turn a null serialized value into an empty one, so callers can loop
            /// and test without null checks.
            /// </summary>
            public RunRouteRoomConfig[] Rooms => _rooms ?? Array.Empty<RunRouteRoomConfig>();

            public string BossSceneIdValue => _bossSceneId ?? string.Empty;

            public RunRouteLocationDefinition ToDefinition()
            {
                var rooms = new List<RunRouteRoomDefinition>(Rooms.Length);
                foreach (RunRouteRoomConfig room in Rooms)
                {
                    rooms.Add(room.ToDefinition());
                }

                // A blank boss scene id becomes a null boss in the definition, and the rooms keep
                // their array order.
                return new RunRouteLocationDefinition(
                    _location,
                    _minRegularRoomCount,
                    _maxRegularRoomCount,
                    rooms,
                    string.IsNullOrWhiteSpace(_bossSceneId) ? null : new SceneId(_bossSceneId));
            }
        }
    }
}
