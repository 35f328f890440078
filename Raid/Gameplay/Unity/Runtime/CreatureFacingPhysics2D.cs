/*
 * Keeps a creature's 2D colliders matching its horizontal facing by rewriting collider geometry,
 * without flipping transforms. On the first preparation it records each listed collider's authored
 * offset and polygon paths. Later preparations only check that the collider list still matches
 * that record. Facing Right writes the recorded geometry back. Facing Left reflects every offset
 * and polygon point in the entity root's local space about the facing root's x position.
 * PrepareForSpawn must run before ApplyFacing, and ResetForReuse returns the geometry to Right and
 * clears the prepared state so the component can be prepared again.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Space;
using UnityEngine;

namespace Raid.Gameplay.Unity.Runtime
{
    [DisallowMultipleComponent]
    public sealed class CreatureFacingPhysics2D : MonoBehaviour
    {
        /// <summary>
        /// Colliders whose geometry is rewritten. ValidateCollider requires each one to be distinct
        /// and to sit on or under the entity root. It must not be the facing root or under it, must
        /// be attached to the entity's Rigidbody2D, and must be a PolygonCollider2D with paths or
        /// an aligned CapsuleCollider2D.
        /// </summary>
        [SerializeField] private Collider2D[] _colliders = Array.Empty<Collider2D>();

        /// <summary>
        /// Tolerance used by every rotation alignment check between the facing root, capsule
        /// colliders and the entity root.
        /// </summary>
        private const float RotationEpsilonDegrees = 0.01f;

        private Transform _entityRoot;
        /// <summary>
        /// Authored geometry, captured once and kept across reuse cycles; entry i always describes
        /// _colliders[i].
        /// </summary>
        private ColliderSnapshot[] _snapshots = Array.Empty<ColliderSnapshot>();
        /// <summary>
        /// Mirror axis as an x coordinate in entity-root local space; with an axis of 0.5, a point
        /// at x = 1.2 maps to 2 * 0.5 - 1.2 = -0.2.
        /// </summary>
        private float _facingAxisLocalX;
        private HorizontalFacing _currentFacing;
        private bool _hasSnapshots;
        /// <summary>
        /// While false, ApplyFacingInternal never skips, so the next apply always rewrites
        /// geometry.
        /// </summary>
        private bool _hasCurrentFacing;
        private bool _isPrepared;

        /// <summary>
        /// Throws if the component is already prepared. Otherwise it validates the setup, captures
        /// or checks the snapshots, records the mirror axis and forces the authored Right geometry
        /// onto the colliders.
        /// </summary>
        public void PrepareForSpawn(Transform entityRoot, Transform facingRoot)
        {
            if (_isPrepared)
            {
                throw new InvalidOperationException("CreatureFacingPhysics2D уже подготовлен.");
            }

            ValidateConfiguration(entityRoot, facingRoot);

            // Snapshots are taken only on the first prepare, so the geometry present at that
            // moment stays the reference; reuse requires the same colliders in the same count and
            // order.
            if (!_hasSnapshots)
            {
                CaptureSnapshots();
                _hasSnapshots = true;
            }
            else
            {
                ValidateSnapshots();
            }

            _entityRoot = entityRoot;
            // Mirror axis is the facing root's world position expressed in entity-root local
            // space, so only its x offset from the entity origin matters.
            _facingAxisLocalX = entityRoot.InverseTransformPoint(facingRoot.position).x;
            // Cleared so the Right apply below always restores the snapshots, whatever facing was
            // last recorded.
            _hasCurrentFacing = false;
            ApplyFacingInternal(HorizontalFacing.Right);
            _isPrepared = true;
        }

        public void ApplyFacing(HorizontalFacing facing)
        {
            // Rejects calls before PrepareForSpawn and any value other than Left or Right;
            // repeating the current facing does nothing.
            EnsurePrepared();
            EnsureFacing(facing);
            ApplyFacingInternal(facing);
        }

        /// <summary>
        /// No-op when not prepared. Geometry is restored to Right before _entityRoot is cleared, so
        /// the colliders are left in their authored shape for the next prepare.
        /// </summary>
        public void ResetForReuse()
        {
            if (!_isPrepared)
            {
                return;
            }

            ApplyFacingInternal(HorizontalFacing.Right);
            _entityRoot = null;
            _facingAxisLocalX = 0.0f;
            _hasCurrentFacing = false;
            _isPrepared = false;
        }

        /// <summary>
        /// Public, so it can be run without preparing. It throws on the first rule broken and
        /// changes no state.
        /// </summary>
        public void ValidateConfiguration(Transform entityRoot, Transform facingRoot)
        {
            if (entityRoot == null)
            {
                throw new ArgumentNullException(nameof(entityRoot));
            }

            if (facingRoot == null)
            {
                throw new ArgumentNullException(nameof(facingRoot));
            }

            // The component must sit on the entity root itself, not on a child.
            if (transform != entityRoot)
            {
                throw new InvalidOperationException("CreatureFacingPhysics2D должен находиться на корне существа.");
            }

            // The facing root must be a strict descendant; the root itself is rejected.
            if (facingRoot == entityRoot || !facingRoot.IsChildOf(entityRoot))
            {
                throw new InvalidOperationException("Facing Root должен находиться в дочерней иерархии существа.");
            }

            // Alignment makes the entity-local x axis used for mirroring coincide with the facing
            // root's horizontal axis.
            if (Quaternion.Angle(facingRoot.rotation, entityRoot.rotation) > RotationEpsilonDegrees)
            {
                throw new InvalidOperationException("Facing Root должен быть выровнен по горизонтальной оси существа.");
            }

            if (_colliders == null || _colliders.Length == 0)
            {
                throw new InvalidOperationException("CreatureFacingPhysics2D не содержит Collider2D.");
            }

            // Looked up only on the entity root; each collider's attachedRigidbody must equal it.
            var entityRigidbody = entityRoot.GetComponent<Rigidbody2D>();
            if (entityRigidbody == null)
            {
                throw new InvalidOperationException("Корень существа не содержит Rigidbody2D.");
            }

            // Shared across all ValidateCollider calls so a collider listed twice is caught on its
            // second occurrence.
            var uniqueColliders = new HashSet<Collider2D>();
            for (var index = 0; index < _colliders.Length; index++)
            {
                ValidateCollider(
                    _colliders[index],
                    entityRoot,
                    facingRoot,
                    entityRigidbody,
                    uniqueColliders);
            }
        }

        /// <summary>
        /// Skips work when the requested facing is already applied. Right restores the snapshots,
        /// and every other value mirrors them; the public path admits only Left and Right.
        /// </summary>
        private void ApplyFacingInternal(HorizontalFacing facing)
        {
            if (_hasCurrentFacing && _currentFacing == facing)
            {
                return;
            }

            if (facing == HorizontalFacing.Right)
            {
                RestoreAuthoredGeometry();
            }
            else
            {
                ApplyMirroredGeometry();
            }

            _currentFacing = facing;
            _hasCurrentFacing = true;
        }

        /// <summary>
        /// Reads the colliders' current offsets and paths, so it must run while they still hold
        /// authored geometry.
        /// </summary>
        private void CaptureSnapshots()
        {
            _snapshots = new ColliderSnapshot[_colliders.Length];
            for (var index = 0; index < _colliders.Length; index++)
            {
                var collider = _colliders[index];
                var polygonPaths = CapturePolygonPaths(collider);
                _snapshots[index] = new ColliderSnapshot(
                    collider,
                    collider.offset,
                    polygonPaths);
            }
        }

        /// <summary>
        /// Compares by reference and position, so swapping two colliders or replacing one fails
        /// even if the count is the same.
        /// </summary>
        private void ValidateSnapshots()
        {
            if (_snapshots.Length != _colliders.Length)
            {
                throw new InvalidOperationException("Состав facing-коллайдеров был изменён после первого Prepare.");
            }

            for (var index = 0; index < _colliders.Length; index++)
            {
                if (_snapshots[index].Collider != _colliders[index])
                {
                    throw new InvalidOperationException("Порядок facing-коллайдеров был изменён после первого Prepare.");
                }
            }
        }

        /// <summary>
        /// Writes the snapshot data back rather than reflecting the current state again, so there
        /// is no drift after many flips.
        /// </summary>
        private void RestoreAuthoredGeometry()
        {
            for (var index = 0; index < _snapshots.Length; index++)
            {
                var snapshot = _snapshots[index];
                snapshot.Collider.offset = snapshot.Offset;

                if (snapshot.Collider is PolygonCollider2D polygon)
                {
                    RestorePolygonPaths(polygon, snapshot.PolygonPaths);
                }
            }
        }

        /// <summary>
        /// Always mirrors from the snapshot offset, never from the current one, so applying Left
        /// twice does not flip back.
        /// </summary>
        private void ApplyMirroredGeometry()
        {
            for (var index = 0; index < _snapshots.Length; index++)
            {
                var snapshot = _snapshots[index];
                var mirroredOffset = MirrorLocalPoint(
                    snapshot.Collider.transform,
                    snapshot.Offset);

                snapshot.Collider.offset = mirroredOffset;

                if (snapshot.Collider is PolygonCollider2D polygon)
                {
                    ApplyMirroredPolygonPaths(polygon, snapshot, mirroredOffset);
                }
            }
        }

        /// <summary>
        /// Each authored point plus the authored offset is mirrored as a position in collider-local
        /// space, then stored relative to the mirrored offset. Example with identity transforms and
        /// axis 0: offset (1,0) and point (0.5,0) give (1.5,0), which mirrors to (-1.5,0). The
        /// mirrored offset is (-1,0), so the stored point is (-0.5,0).
        /// </summary>
        private void ApplyMirroredPolygonPaths(
            PolygonCollider2D polygon,
            ColliderSnapshot snapshot,
            Vector2 mirroredOffset)
        {
            var sourcePaths = snapshot.PolygonPaths;
            // pathCount is set first so every SetPath index below is valid and no extra paths
            // remain.
            polygon.pathCount = sourcePaths.Length;

            for (var pathIndex = 0; pathIndex < sourcePaths.Length; pathIndex++)
            {
                var sourcePath = sourcePaths[pathIndex];
                var mirroredPath = new Vector2[sourcePath.Length];

                for (var pointIndex = 0; pointIndex < sourcePath.Length; pointIndex++)
                {
                    // Разворот полигона мировым отражением переворачивает порядок обхода.
                    // Поэтому локальный порядок восстанавливается до геометрического слоя.
                    var sourceIndex = sourcePath.Length - 1 - pointIndex;
                    var authoredPoint = snapshot.Offset + sourcePath[sourceIndex];
                    var mirroredPoint = MirrorLocalPoint(polygon.transform, authoredPoint);
                    mirroredPath[pointIndex] = mirroredPoint - mirroredOffset;
                }

                polygon.SetPath(pathIndex, mirroredPath);
            }
        }

        /// <summary>
        /// Converts the point from collider-local space to world space and then into entity-root
        /// space. It reflects x about the axis with x' = 2a - x and converts back. The z component
        /// is discarded on return.
        /// </summary>
        private Vector2 MirrorLocalPoint(Transform localTransform, Vector2 localPoint)
        {
            var worldPoint = localTransform.TransformPoint(new Vector3(
                localPoint.x,
                localPoint.y,
                0.0f));
            var entityPoint = _entityRoot.InverseTransformPoint(worldPoint);
            entityPoint.x = 2.0f * _facingAxisLocalX - entityPoint.x;
            var mirroredWorldPoint = _entityRoot.TransformPoint(entityPoint);
            var mirroredLocalPoint = localTransform.InverseTransformPoint(mirroredWorldPoint);

            return new Vector2(mirroredLocalPoint.x, mirroredLocalPoint.y);
        }

        /// <summary>
        /// Non-polygon colliders get an empty path array, because only their offset is mirrored or
        /// restored.
        /// </summary>
        private static Vector2[][] CapturePolygonPaths(Collider2D collider)
        {
            if (collider is not PolygonCollider2D polygon)
            {
                return Array.Empty<Vector2[]>();
            }

            var paths = new Vector2[polygon.pathCount][];
            for (var index = 0; index < polygon.pathCount; index++)
            {
                paths[index] = polygon.GetPath(index);
            }

            return paths;
        }

        private static void RestorePolygonPaths(
            PolygonCollider2D polygon,
            Vector2[][] paths)
        {
            // pathCount is reset to the snapshot count before the paths are written back.
            polygon.pathCount = paths.Length;
            for (var index = 0; index < paths.Length; index++)
            {
                polygon.SetPath(index, paths[index]);
            }
        }

        /// <summary>
        /// Throws on the first rule the collider breaks. Polygon and capsule colliders return
        /// early; any other type reaches the final throw.
        /// </summary>
        private static void ValidateCollider(
            Collider2D collider,
            Transform entityRoot,
            Transform facingRoot,
            Rigidbody2D entityRigidbody,
            ISet<Collider2D> uniqueColliders)
        {
            if (collider == null)
            {
                throw new InvalidOperationException("Facing Collider2D не должен быть null.");
            }

            // HashSet.Add returns false for a collider already seen, which flags the duplicate.
            if (!uniqueColliders.Add(collider))
            {
                throw new InvalidOperationException(
                    $"Collider2D '{collider.name}' добавлен более одного раза.");
            }

            var colliderTransform = collider.transform;
            if (colliderTransform != entityRoot && !colliderTransform.IsChildOf(entityRoot))
            {
                throw new InvalidOperationException(
                    $"Collider2D '{collider.name}' не принадлежит сущности.");
            }

            // Both the facing root itself and anything under it are rejected.
            if (colliderTransform == facingRoot || colliderTransform.IsChildOf(facingRoot))
            {
                throw new InvalidOperationException(
                    $"Collider2D '{collider.name}' уже находится внутри Facing Root и получит двойной flip.");
            }

            if (collider.attachedRigidbody != entityRigidbody)
            {
                throw new InvalidOperationException(
                    $"Collider2D '{collider.name}' должен принадлежать Rigidbody2D текущей сущности.");
            }

            if (collider is PolygonCollider2D polygon)
            {
                // A polygon with no paths has nothing to mirror.
                if (polygon.pathCount <= 0)
                {
                    throw new InvalidOperationException(
                        $"PolygonCollider2D '{collider.name}' не содержит геометрию.");
                }

                return;
            }

            // Only a capsule's offset is mirrored. Its shape stays unchanged, so it must be
            // aligned with the entity for the left-right reflection to match.
            if (collider is CapsuleCollider2D)
            {
                if (Quaternion.Angle(colliderTransform.rotation, entityRoot.rotation)
                    > RotationEpsilonDegrees)
                {
                    throw new InvalidOperationException(
                        $"CapsuleCollider2D '{collider.name}' должен быть выровнен относительно сущности.");
                }

                return;
            }

            // Any other Collider2D type is rejected.
            throw new InvalidOperationException(
                $"Collider2D типа '{collider.GetType().Name}' пока не поддерживается facing-физикой.");
        }

        private void EnsurePrepared()
        {
            if (!_isPrepared)
            {
                throw new InvalidOperationException("CreatureFacingPhysics2D ещё не подготовлен.");
            }
        }

        /// <summary>
        /// Guards against out-of-range enum values, such as integers cast to HorizontalFacing.
        /// </summary>
        private static void EnsureFacing(HorizontalFacing facing)
        {
            if (facing != HorizontalFacing.Left && facing != HorizontalFacing.Right)
            {
                throw new ArgumentOutOfRangeException(nameof(facing), facing, "Facing должен быть Left или Right.");
            }
        }

        /// <summary>
        /// Immutable record of one collider's reference, its authored offset and its polygon paths,
        /// which are empty for non-polygon colliders.
        /// </summary>
        private sealed class ColliderSnapshot
        {
            public ColliderSnapshot(
                Collider2D collider,
                Vector2 offset,
                Vector2[][] polygonPaths)
            {
                Collider = collider;
                Offset = offset;
                PolygonPaths = polygonPaths;
            }

            public Collider2D Collider { get; }
            public Vector2 Offset { get; }
            public Vector2[][] PolygonPaths { get; }
        }
    }
}
