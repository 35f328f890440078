/*
 * Holds a room's serialized scene references (grid, tilemaps, camera-bounds collider, player
 * spawner, parallax layers, hazards and exits) and checks on Awake that they form a consistent
 * setup, throwing on the first rule that fails. ValidateConfiguration runs the checks in a fixed
 * order: room placement first, then grid, tilemaps, camera bounds, spawner, parallax, exits and
 * hazards. For parallax layers, hazards and exits, the serialized array is cross-checked against
 * the components found under the room, including inactive ones, so that the two sets match
 * exactly. The read-only properties expose the references and return empty arrays in place of null
 * arrays.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Spawning;
using Raid.Gameplay.Unity.Presentation;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;

namespace Raid.Gameplay.Rooms
{
    /// <summary>
    /// Корневой объект Unity-комнаты. Хранит ссылки на Tilemap-слои,
    /// camera bounds, spawn/exit/hazard объекты и простой parallax.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RoomAuthoring : MonoBehaviour
    {
        /// <summary>
        /// Must be a strict descendant of the room, and every tilemap must in turn sit strictly
        /// under this Grid's transform.
        /// </summary>
        [Header("Grid")]
        [SerializeField] private Grid _grid;

        /// <summary>
        /// Visual layers must have an enabled TilemapRenderer and no enabled Collider2D, and
        /// neither may be the same Tilemap as the collision layer.
        /// </summary>
        [Header("Visual Tilemaps")]
        [SerializeField] private Tilemap _backWallTilemap;
        [SerializeField] private Tilemap _terrainTilemap;

        /// <summary>
        /// Physics-only layer: it must not render, and it needs enabled non-trigger tilemap and
        /// composite colliders on a static, simulated Rigidbody2D.
        /// </summary>
        [Header("Collision")]
        [SerializeField] private Tilemap _collisionTilemap;

        /// <summary>
        /// Trigger composite with polygon geometry and synchronous generation, whose child
        /// colliders supply the shape through Merge and Difference operations.
        /// </summary>
        [Header("Camera")]
        [SerializeField] private CompositeCollider2D _cameraBounds;

        [Header("Spawn")]
        [SerializeField] private PlayerSpawner _playerSpawner;

        /// <summary>
        /// Must list exactly the ParallaxLayer2D components found under the room, each one once.
        /// </summary>
        [Header("Presentation")]
        [SerializeField] private ParallaxLayer2D[] _parallaxLayers = Array.Empty<ParallaxLayer2D>();

        [Header("Hazards")]
        [SerializeField] private RespawnHazard2D[] _hazards = Array.Empty<RespawnHazard2D>();

        [Header("Exits")]
        [SerializeField] private RoomExitEntry[] _exits = Array.Empty<RoomExitEntry>();

        /// <summary>
        /// A null array is returned as an empty list, so callers can iterate without a null check.
        /// </summary>
        public IReadOnlyList<RespawnHazard2D> Hazards =>
            _hazards ?? Array.Empty<RespawnHazard2D>();

        public IReadOnlyList<RoomExitEntry> Exits =>
            _exits ?? Array.Empty<RoomExitEntry>();

        /// <summary>Authored-точка входа в комнату.</summary>
        public PlayerSpawner PlayerSpawner => _playerSpawner;

        /// <summary>Room-owned коллайдеры границ камеры.</summary>
        public CompositeCollider2D CameraBounds => _cameraBounds;

        /// <summary>Настроенные authoring-слои parallax.</summary>
        public IReadOnlyList<ParallaxLayer2D> ParallaxLayers =>
            _parallaxLayers ?? Array.Empty<ParallaxLayer2D>();

        /// <summary>Основной terrain-Tilemap комнаты.</summary>
        public Tilemap TerrainTilemap => _terrainTilemap;

        /// <summary>Collision-Tilemap комнаты.</summary>
        public Tilemap CollisionTilemap => _collisionTilemap;

        /// <summary>
        /// Validates against the room's own scene, so the room's scene check always passes here,
        /// and the remaining checks require every referenced object to share that scene.
        /// </summary>
        private void Awake()
        {
            ValidateConfiguration(gameObject.scene);
        }

        /// <summary>
        /// Throws ArgumentException for an invalid scene, or InvalidOperationException for the
        /// first broken rule. It returns normally only when every check passes.
        /// </summary>
        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException(
                    "Ожидаемая Unity-сцена должна быть валидной.",
                    nameof(expectedScene));
            }

            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"Комната '{name}' должна находиться в ожидаемой Unity-сцене.");
            }

            // A disabled component or an object inside an inactive hierarchy is rejected, even
            // when its references are otherwise correct.
            if (!enabled || !gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    $"Комната '{name}' должна быть включена и находиться в активной иерархии.");
            }

            // Must run before ValidateTilemap, which reads _grid.transform. A missing grid is
            // reported here with the room's own message.
            ValidateGrid(expectedScene);
            // Runs before the per-tilemap null checks, so two unassigned tilemap fields compare
            // equal and are reported as not distinct rather than as missing.
            ValidateDistinctTilemaps();

            ValidateTilemap(
                _backWallTilemap,
                nameof(_backWallTilemap),
                expectedScene);

            ValidateTilemap(
                _terrainTilemap,
                nameof(_terrainTilemap),
                expectedScene);

            ValidateTilemap(
                _collisionTilemap,
                nameof(_collisionTilemap),
                expectedScene);

            // The tilemaps are already known to be non-null here, because ValidateTilemap throws
            // for a missing reference.
            ValidateVisibleTilemap(
                _backWallTilemap,
                "Back wall Tilemap");

            ValidateVisibleTilemap(
                _terrainTilemap,
                "Terrain Tilemap");

            // Dereferences _collisionTilemap directly and relies on the null check made above.
            ValidateCollisionTilemap();
            ValidateCameraBounds(expectedScene);
            ValidatePlayerSpawner(expectedScene);
            ValidateParallaxLayers(expectedScene);
            ValidateExits(expectedScene);
            ValidateHazards(expectedScene);
        }

        /// <summary>
        /// Checks that the bounds are a strict child of the room, enabled, a trigger, polygon-based
        /// and synchronously generated, on a static, simulated Rigidbody2D attached to the same
        /// GameObject.
        /// </summary>
        private void ValidateCameraBounds(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (_cameraBounds == null)
            {
                throw new InvalidOperationException(
                    $"Комната '{name}' не содержит CompositeCollider2D границ камеры.");
            }

            if (_cameraBounds.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"Camera bounds комнаты '{name}' должна находиться в ожидаемой сцене.");
            }

            // IsChildOf is true for the transform itself, so the equality test is what requires a
            // strict descendant. The same pattern appears in the other placement checks.
            if (_cameraBounds.transform == transform ||
                !_cameraBounds.transform.IsChildOf(transform))
            {
                throw new InvalidOperationException(
                    $"Camera bounds комнаты '{name}' должна быть её дочерним объектом.");
            }

            if (!_cameraBounds.enabled ||
                !_cameraBounds.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    $"Camera bounds комнаты '{name}' должна быть включена и активна.");
            }

            if (!_cameraBounds.isTrigger)
            {
                throw new InvalidOperationException(
                    $"Camera bounds комнаты '{name}' должна быть trigger-коллайдером.");
            }

            if (_cameraBounds.geometryType !=
                CompositeCollider2D.GeometryType.Polygons)
            {
                throw new InvalidOperationException(
                    $"Camera bounds комнаты '{name}' должна использовать Geometry Type Polygons.");
            }

            if (_cameraBounds.generationType !=
                CompositeCollider2D.GenerationType.Synchronous)
            {
                throw new InvalidOperationException(
                    $"Camera bounds комнаты '{name}' должна использовать Synchronous generation.");
            }

            // attachedRigidbody can belong to a parent object, so the following check also
            // requires that the body sit on the collider's own transform.
            var bodyToValidate = _cameraBounds.attachedRigidbody;
            if (bodyToValidate == null)
            {
                throw new InvalidOperationException(
                    $"Camera bounds комнаты '{name}' должна содержать Rigidbody2D.");
            }

            if (bodyToValidate.transform != _cameraBounds.transform)
            {
                throw new InvalidOperationException(
                    $"Rigidbody2D camera bounds комнаты '{name}' должен находиться на том же " +
                    "GameObject, что и CompositeCollider2D.");
            }

            if (bodyToValidate.bodyType != RigidbodyType2D.Static)
            {
                throw new InvalidOperationException(
                    $"Rigidbody2D camera bounds комнаты '{name}' должен иметь Body Type Static.");
            }

            if (!bodyToValidate.simulated)
            {
                throw new InvalidOperationException(
                    $"Rigidbody2D camera bounds комнаты '{name}' должен быть simulated.");
            }

            // Requires at least one generated path and at least three points, the minimum for a
            // polygon.
            if (_cameraBounds.pathCount <= 0 || _cameraBounds.pointCount < 3)
            {
                throw new InvalidOperationException(
                    $"Camera bounds комнаты '{name}' должна содержать composite-геометрию.");
            }

            var worldPosition = _cameraBounds.transform.position;
            var lossyScale = _cameraBounds.transform.lossyScale;
            var bounds = _cameraBounds.bounds;
            // Position and scale must be finite, z must lie within 0.001 of the XY plane, and
            // neither X nor Y scale may collapse to zero. For example, a z of 0.0005 passes while
            // 0.01 throws; a bounds size of 0 on either axis throws.
            if (!IsFinite(worldPosition) ||
                !IsFinite(lossyScale) ||
                !IsFinite(bounds.size) ||
                Mathf.Abs(worldPosition.z) > 0.001f ||
                Mathf.Abs(lossyScale.x) <= Mathf.Epsilon ||
                Mathf.Abs(lossyScale.y) <= Mathf.Epsilon ||
                bounds.size.x <= 0.0f ||
                bounds.size.y <= 0.0f)
            {
                throw new InvalidOperationException(
                    $"Camera bounds комнаты '{name}' содержит некорректную XY-конфигурацию.");
            }

            // Runs last, because it needs the Rigidbody2D confirmed above to check that every
            // source collider feeds it.
            ValidateCameraBoundsSources(expectedScene, bodyToValidate);
        }

        private void ValidateGrid(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (_grid == null)
            {
                throw new InvalidOperationException(
                    $"Комната '{name}' не содержит Grid.");
            }

            if (_grid.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"Grid комнаты '{name}' должен находиться в ожидаемой Unity-сцене.");
            }

            if (_grid.transform == transform || !_grid.transform.IsChildOf(transform))
            {
                throw new InvalidOperationException(
                    $"Grid комнаты '{name}' должен быть её дочерним объектом.");
            }

            // Only the X and Y cell sizes are required to be positive. Z is checked only for being
            // finite.
            Vector3 cellSize = _grid.cellSize;
            if (!IsFinite(cellSize) || cellSize.x <= 0.0f || cellSize.y <= 0.0f)
            {
                throw new InvalidOperationException(
                    $"Grid комнаты '{name}' содержит некорректный размер клетки.");
            }
        }

        /// <summary>
        /// Uses Unity object equality, so a single Tilemap assigned to two fields fails here.
        /// </summary>
        private void ValidateDistinctTilemaps()
        {
            if (_backWallTilemap == _terrainTilemap ||
                _backWallTilemap == _collisionTilemap ||
                _terrainTilemap == _collisionTilemap)
            {
                throw new InvalidOperationException(
                    $"Комната '{name}' должна использовать разные Tilemap для фона, terrain и физики.");
            }
        }

        /// <summary>
        /// fieldName is only used in the messages, to name the serialized field that failed.
        /// </summary>
        private void ValidateTilemap(
            Tilemap tilemap,
            string fieldName,
            UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (tilemap == null)
            {
                throw new InvalidOperationException(
                    $"Комната '{name}' не содержит ссылку {fieldName}.");
            }

            if (tilemap.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"Tilemap {fieldName} комнаты '{name}' должна находиться в ожидаемой сцене.");
            }

            if (!tilemap.gameObject.activeInHierarchy || !tilemap.enabled)
            {
                throw new InvalidOperationException(
                    $"Tilemap {fieldName} комнаты '{name}' должна быть активна и включена.");
            }

            // Requires a strict descendant of the Grid, so a Tilemap component placed on the Grid
            // object itself is rejected.
            if (tilemap.transform == _grid.transform ||
                !tilemap.transform.IsChildOf(_grid.transform))
            {
                throw new InvalidOperationException(
                    $"Tilemap {fieldName} комнаты '{name}' должна находиться внутри Grid.");
            }
        }

        /// <summary>
        /// Static because it only inspects the given tilemap's object. Disabled colliders are
        /// allowed, but any enabled Collider2D on the object throws.
        /// </summary>
        private static void ValidateVisibleTilemap(
            Tilemap tilemap,
            string tilemapName)
        {
            var renderer = tilemap.GetComponent<TilemapRenderer>();
            if (renderer == null || !renderer.enabled)
            {
                throw new InvalidOperationException(
                    $"{tilemapName} должна содержать включённый TilemapRenderer.");
            }

            // Every Collider2D on the object is checked, not only tilemap colliders.
            foreach (var collider in tilemap.GetComponents<Collider2D>())
            {
                if (collider.enabled)
                {
                    throw new InvalidOperationException(
                        $"{tilemapName} не должна содержать включённую физику.");
                }
            }
        }

        /// <summary>
        /// A missing TilemapRenderer is accepted here. Only an enabled one is rejected.
        /// </summary>
        private void ValidateCollisionTilemap()
        {
            var go = _collisionTilemap.gameObject;

            var renderer = go.GetComponent<TilemapRenderer>();
            if (renderer != null && renderer.enabled)
            {
                throw new InvalidOperationException(
                    $"Collision Tilemap комнаты '{name}' не должна визуализироваться.");
            }

            var tilemapCollider = go.GetComponent<TilemapCollider2D>();
            var compositeCollider = go.GetComponent<CompositeCollider2D>();
            var rigidbody = go.GetComponent<Rigidbody2D>();

            if (tilemapCollider == null || !tilemapCollider.enabled)
            {
                throw new InvalidOperationException(
                    $"Collision Tilemap комнаты '{name}' должна содержать включённый TilemapCollider2D.");
            }

            if (compositeCollider == null || !compositeCollider.enabled)
            {
                throw new InvalidOperationException(
                    $"Collision Tilemap комнаты '{name}' должна содержать включённый CompositeCollider2D.");
            }

            if (rigidbody == null || !rigidbody.simulated)
            {
                throw new InvalidOperationException(
                    $"Collision Tilemap комнаты '{name}' должна содержать активный Rigidbody2D.");
            }

            if (rigidbody.bodyType != RigidbodyType2D.Static)
            {
                throw new InvalidOperationException(
                    $"Rigidbody2D Collision Tilemap комнаты '{name}' должен быть Static.");
            }

            if (tilemapCollider.isTrigger || compositeCollider.isTrigger)
            {
                throw new InvalidOperationException(
                    $"Коллайдеры Collision Tilemap комнаты '{name}' не должны быть trigger-коллайдерами.");
            }

            // Both colliders must report this same Rigidbody2D, which rules out a body inherited
            // from a parent object.
            if (tilemapCollider.attachedRigidbody != rigidbody ||
                compositeCollider.attachedRigidbody != rigidbody)
            {
                throw new InvalidOperationException(
                    $"Коллайдеры Collision Tilemap комнаты '{name}' должны использовать её Rigidbody2D.");
            }
        }

        /// <summary>
        /// The check runs both ways: every configured entry must be a valid, unique strict child,
        /// and the configured count must equal the number of ParallaxLayer2D components found under
        /// the room.
        /// </summary>
        private void ValidateParallaxLayers(UnityEngine.SceneManagement.Scene expectedScene)
        {
            ParallaxLayer2D[] configured =
                _parallaxLayers ?? Array.Empty<ParallaxLayer2D>();
            // The true argument includes inactive objects, and the room's own GameObject is
            // searched as well.
            ParallaxLayer2D[] actual =
                GetComponentsInChildren<ParallaxLayer2D>(true);
            var seen = new HashSet<ParallaxLayer2D>();

            for (int index = 0; index < configured.Length; index++)
            {
                ParallaxLayer2D layer = configured[index];
                if (layer == null)
                {
                    throw new InvalidOperationException(
                        $"Комната '{name}' содержит пустой Parallax Layer с индексом {index}.");
                }

                if (layer.gameObject.scene != expectedScene)
                {
                    throw new InvalidOperationException(
                        $"Parallax layer '{layer.name}' комнаты '{name}' должен находиться в ожидаемой Unity-сцене.");
                }

                if (layer.transform == transform ||
                    !layer.transform.IsChildOf(transform))
                {
                    throw new InvalidOperationException(
                        $"Parallax layer '{layer.name}' должен быть дочерним объектом комнаты '{name}'.");
                }

                // HashSet.Add returns false for a second occurrence, so a repeated reference
                // throws.
                if (!seen.Add(layer))
                {
                    throw new InvalidOperationException(
                        $"Parallax layer '{layer.name}' комнаты '{name}' зарегистрирован повторно.");
                }

                // Layers may not be nested inside one another below the room, and then each layer
                // runs its own checks.
                ValidateNoParentParallaxLayer(layer);
                layer.ValidateConfiguration();
            }

            // For example, if three layers exist under the room but two are configured, this
            // throws and reports 3 and 2.
            if (seen.Count != actual.Length)
            {
                throw new InvalidOperationException(
                    $"Комната '{name}' содержит {actual.Length} authored parallax " +
                    $"layers, но настроено {seen.Count}. Повторно выполните «Связать сцену».");
            }

            for (int index = 0; index < actual.Length; index++)
            {
                ParallaxLayer2D layer = actual[index];
                if (layer.transform == transform)
                {
                    throw new InvalidOperationException(
                        $"{nameof(ParallaxLayer2D)} не должен находиться непосредственно на {nameof(RoomAuthoring)} '{name}'.");
                }

                if (!seen.Contains(layer))
                {
                    throw new InvalidOperationException(
                        $"Parallax layer '{layer.name}' комнаты '{name}' отсутствует в Parallax Layers.");
                }
            }
        }

        /// <summary>
        /// Walks up from the layer's parent and stops at the room's transform. A layer on a parent
        /// object between the two throws, while the room object itself is not inspected here.
        /// </summary>
        private void ValidateNoParentParallaxLayer(ParallaxLayer2D layer)
        {
            for (Transform parent = layer.transform.parent;
                parent != null && parent != transform;
                parent = parent.parent)
            {
                if (parent.TryGetComponent<ParallaxLayer2D>(out var nested))
                {
                    throw new InvalidOperationException(
                        $"Parallax layer '{layer.name}' комнаты '{name}' находится " +
                        $"внутри другого parallax layer '{nested.name}'.");
                }
            }
        }

        /// <summary>
        /// Follows the same two-way matching as the parallax check, and each hazard validates
        /// itself against the expected scene.
        /// </summary>
        private void ValidateHazards(UnityEngine.SceneManagement.Scene expectedScene)
        {
            RespawnHazard2D[] configured =
                _hazards ?? Array.Empty<RespawnHazard2D>();
            // The true argument includes inactive hazards, so disabling a hazard object does not
            // excuse it from being listed.
            RespawnHazard2D[] actual = GetComponentsInChildren<RespawnHazard2D>(true);
            var seen = new HashSet<RespawnHazard2D>();

            for (int index = 0; index < configured.Length; index++)
            {
                RespawnHazard2D hazard = configured[index];
                if (hazard == null)
                {
                    throw new InvalidOperationException(
                        $"Комната '{name}' содержит пустой Respawn Hazard с индексом {index}.");
                }

                if (hazard.gameObject.scene != expectedScene)
                {
                    throw new InvalidOperationException(
                        $"Respawn hazard '{hazard.name}' комнаты '{name}' должна находиться в ожидаемой Unity-сцене.");
                }

                if (hazard.transform == transform ||
                    !hazard.transform.IsChildOf(transform))
                {
                    throw new InvalidOperationException(
                        $"Respawn hazard '{hazard.name}' должна быть дочерним объектом комнаты '{name}'.");
                }

                if (!seen.Add(hazard))
                {
                    throw new InvalidOperationException(
                        $"Respawn hazard '{hazard.name}' комнаты '{name}' зарегистрирована повторно.");
                }

                hazard.ValidateConfiguration(expectedScene);
            }

            // A mismatch in count means a hazard exists under the room that is missing from the
            // array.
            if (seen.Count != actual.Length)
            {
                throw new InvalidOperationException(
                    $"Комната '{name}' содержит {actual.Length} authored hazards, " +
                    $"но настроено {seen.Count}. Повторно выполните «Связать сцену».");
            }

            for (int index = 0; index < actual.Length; index++)
            {
                RespawnHazard2D hazard = actual[index];
                if (hazard.transform == transform)
                {
                    throw new InvalidOperationException(
                        $"{nameof(RespawnHazard2D)} не должна находиться непосредственно на {nameof(RoomAuthoring)} '{name}'.");
                }

                if (!seen.Contains(hazard))
                {
                    throw new InvalidOperationException(
                        $"Respawn hazard '{hazard.name}' комнаты '{name}' отсутствует в Hazards.");
                }
            }
        }

        /// <summary>
        /// Each entry validates itself against this room first. Entries are then deduplicated by
        /// their exit component and matched against the RoomExit2D components found under the room.
        /// </summary>
        private void ValidateExits(UnityEngine.SceneManagement.Scene expectedScene)
        {
            RoomExitEntry[] configured = _exits ?? Array.Empty<RoomExitEntry>();
            RoomExit2D[] actual = GetComponentsInChildren<RoomExit2D>(true);
            var seen = new HashSet<RoomExit2D>();

            for (int index = 0; index < configured.Length; index++)
            {
                RoomExitEntry configuration = configured[index];
                if (configuration == null)
                {
                    throw new InvalidOperationException(
                        $"Комната '{name}' содержит пустой Room Exit Entry с индексом {index}.");
                }

                configuration.ValidateConfiguration(expectedScene, this);
                // The exit component that the entry refers to is the key used to detect
                // duplicates, so two entries pointing at one exit throw.
                if (!seen.Add(configuration.Exit))
                {
                    throw new InvalidOperationException(
                        $"Выход '{configuration.Exit.name}' комнаты '{name}' зарегистрирован повторно.");
                }
            }

            if (seen.Count != actual.Length)
            {
                throw new InvalidOperationException(
                    $"Комната '{name}' содержит {actual.Length} authored exits, " +
                    $"но настроено {seen.Count}.");
            }

            // Any exit found under the room that no entry refers to throws.
            for (int index = 0; index < actual.Length; index++)
            {
                RoomExit2D exit = actual[index];
                if (!seen.Contains(exit))
                {
                    throw new InvalidOperationException(
                        $"Выход '{exit.name}' комнаты '{name}' отсутствует в Exits.");
                }
            }
        }

        /// <summary>
        /// The spawner must be in the expected scene, enabled, active and positioned at finite
        /// coordinates with z within 0.001 of zero.
        /// </summary>
        private void ValidatePlayerSpawner(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (_playerSpawner == null)
            {
                throw new InvalidOperationException(
                    $"Комната '{name}' не содержит PlayerSpawner.");
            }

            if (_playerSpawner.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"PlayerSpawner комнаты '{name}' должен находиться в ожидаемой сцене.");
            }

            if (!_playerSpawner.enabled ||
                !_playerSpawner.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    $"PlayerSpawner комнаты '{name}' должен быть включён.");
            }

            Vector3 position = _playerSpawner.transform.position;
            if (!IsFinite(position) || Mathf.Abs(position.z) > 0.001f)
            {
                throw new InvalidOperationException(
                    $"PlayerSpawner комнаты '{name}' должен находиться в плоскости XY при Z = 0.");
            }
        }

        /// <summary>
        /// Every Collider2D under the bounds object, other than the composite itself, is a shape
        /// source. Each one must be composite-capable, a strict child, enabled, attached to the
        /// composite's body, and use Merge or Difference.
        /// </summary>
        private void ValidateCameraBoundsSources(
            UnityEngine.SceneManagement.Scene expectedScene,
            Rigidbody2D body)
        {
            Collider2D[] colliders =
                _cameraBounds.GetComponentsInChildren<Collider2D>(true);
            // The sentinel values mean that with no Difference collider, minDifferenceOrder stays
            // at int.MaxValue and the ordering check is skipped.
            bool hasMerge = false;
            int maxMergeOrder = int.MinValue;
            int minDifferenceOrder = int.MaxValue;

            for (int index = 0; index < colliders.Length; index++)
            {
                Collider2D collider = colliders[index];
                // Only the composite itself is skipped. Any other collider on the bounds object
                // fails the strict-child check below.
                if (collider == _cameraBounds)
                {
                    continue;
                }

                if (!collider.compositeCapable)
                {
                    throw new InvalidOperationException(
                        $"Source collider camera bounds комнаты '{name}' не поддерживает CompositeCollider2D.");
                }

                if (collider.gameObject.scene != expectedScene)
                {
                    throw new InvalidOperationException(
                        $"Source collider camera bounds комнаты '{name}' должен находиться в ожидаемой сцене.");
                }

                if (collider.transform == _cameraBounds.transform ||
                    !collider.transform.IsChildOf(_cameraBounds.transform))
                {
                    throw new InvalidOperationException(
                        $"Source collider camera bounds комнаты '{name}' должен быть дочерним объектом CameraBounds.");
                }

                if (!collider.enabled ||
                    !collider.gameObject.activeInHierarchy)
                {
                    throw new InvalidOperationException(
                        $"Source collider camera bounds комнаты '{name}' должен быть включён и активен.");
                }

                if (collider.attachedRigidbody != body)
                {
                    throw new InvalidOperationException(
                        $"Source collider camera bounds комнаты '{name}' должен использовать Rigidbody2D composite root.");
                }

                // Any operation other than Merge or Difference throws, including None.
                switch (collider.compositeOperation)
                {
                    case Collider2D.CompositeOperation.Merge:
                        hasMerge = true;
                        maxMergeOrder = Math.Max(
                            maxMergeOrder,
                            collider.compositeOrder);
                        break;
                    case Collider2D.CompositeOperation.Difference:
                        minDifferenceOrder = Math.Min(
                            minDifferenceOrder,
                            collider.compositeOrder);
                        break;
                    default:
                        throw new InvalidOperationException(
                            $"Source collider camera bounds комнаты '{name}' может использовать только Merge или Difference.");
                }
            }

            if (!hasMerge)
            {
                throw new InvalidOperationException(
                    $"Camera bounds комнаты '{name}' должна содержать минимум один Collider2D с Merge.");
            }

            // Every Merge must come before every Difference. For example, Merge orders 0 and 1
            // with a Difference at 2 pass, while a Difference at 1 throws because 1 >= 1.
            if (minDifferenceOrder != int.MaxValue &&
                maxMergeOrder >= minDifferenceOrder)
            {
                throw new InvalidOperationException(
                    $"Все Merge camera bounds комнаты '{name}' должны иметь Composite Order меньше Difference.");
            }
        }

        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        /// <summary>
        /// Rejects NaN and both infinities, which the sign and size comparisons elsewhere would not
        /// catch on their own.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
