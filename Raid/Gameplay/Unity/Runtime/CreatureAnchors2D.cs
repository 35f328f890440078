/*
 * Records where a creature's target point and weapon sit relative to its root, and mirrors its
 * visuals left or right. PrepareForSpawn must run once before Layout, CaptureRuntimeLayout or
 * ApplyFacing. It checks the hierarchy, stores the facing root's scale with a positive X, turns
 * the creature to face right, and measures both anchors in that pose. ApplyFacing then flips only
 * the sign of that stored X scale. CaptureRuntimeLayout re-measures the fire point and undoes the
 * mirroring, so offsets always read as if facing right. ResetForReuse restores the right-facing
 * pose and clears the prepared flag so PrepareForSpawn can run again.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Space;
using UnityEngine;

namespace Raid.Gameplay.Unity.Runtime
{
    [DisallowMultipleComponent]
    public sealed class CreatureAnchors2D : MonoBehaviour
    {
        [SerializeField]
        private bool _drawGizmos = true;

        [SerializeField]
        private Transform _targetPoint;

        [SerializeField]
        private Transform _facingRoot;

        [SerializeField]
        private Transform _weaponMount;

        [SerializeField]
        private Transform _weaponFirePoint;

        /// <summary>
        /// Facing roots whose absolute X scale is at or below this are rejected. Mirroring a zero
        /// scale would produce zero again and have no visible effect.
        /// </summary>
        private const float ScaleEpsilon = 0.0001f;

        /// <summary>
        /// Facing root scale captured in PrepareForSpawn, with X forced positive so the sign alone
        /// encodes facing.
        /// </summary>
        private Vector3 _baseFacingScale;
        private CreatureAnchorLayout2D _layout;
        private HorizontalFacing _currentFacing;
        private bool _isPrepared;

        /// <summary>
        /// Falls back to the weapon mount when no dedicated fire point is assigned.
        /// HasWeaponFirePoint tells callers which case applies.
        /// </summary>
        public Transform WeaponFirePoint =>
            _weaponFirePoint != null
                ? _weaponFirePoint
                : _weaponMount;

        public bool HasWeaponFirePoint => _weaponFirePoint != null;

        public Transform TargetPoint => _targetPoint;

        public Transform FacingRoot => _facingRoot;

        public Transform WeaponMount => _weaponMount;

        public CreatureAnchorLayout2D Layout
        {
            get
            {
                EnsurePrepared();
                return _layout;
            }
        }

        /// <summary>
        /// Throws if called twice without ResetForReuse in between.
        /// </summary>
        public void PrepareForSpawn(Transform entityRoot)
        {
            if (_isPrepared)
            {
                throw new InvalidOperationException(
                    "CreatureAnchors2D уже подготовлен к использованию.");
            }

            ValidateConfiguration(entityRoot);

            // Example: a stored scale of (-2, 1, 1) becomes (2, 1, 1), so ApplyFacing(Left) later
            // yields (-2, 1, 1) and Right yields (2, 1, 1).
            _baseFacingScale = _facingRoot.localScale;
            _baseFacingScale.x = Mathf.Abs(_baseFacingScale.x);
            // Facing right is applied before measuring, so the layout is always taken from the
            // unmirrored pose whatever facing the prefab was saved in.
            ApplyFacingInternal(HorizontalFacing.Right);

            // The target offset is in the entity root's local space, so the root's rotation and
            // scale are taken into account.
            Vector3 rootTargetPointLocalPosition =
                entityRoot.InverseTransformPoint(_targetPoint.position);

            // The weapon mount offset is a plain world-space difference from the root position.
            // Only X and Y go into the layout.
            Vector3 rootWeaponMountPosition =
                WeaponMount.position - entityRoot.position;

            _layout = new CreatureAnchorLayout2D(
                new WorldOffset2D(
                    rootTargetPointLocalPosition.x,
                    rootTargetPointLocalPosition.y),
                new WorldOffset2D(
                    rootWeaponMountPosition.x,
                    rootWeaponMountPosition.y));

            _isPrepared = true;
        }

        /// <summary>
        /// Without a fire point, the layout stored at spawn is returned unchanged. Otherwise the
        /// fire point's current offset replaces the weapon offset and the target offset is kept.
        /// </summary>
        public CreatureAnchorLayout2D CaptureRuntimeLayout(Transform entityRoot)
        {
            EnsurePrepared();

            if (entityRoot == null)
            {
                throw new ArgumentNullException(nameof(entityRoot));
            }

            if (_weaponFirePoint == null)
            {
                return _layout;
            }

            Vector3 rootWeaponFirePointPosition =
                _weaponFirePoint.position - entityRoot.position;

            // Undoes the mirror applied by the facing root. Example: facing left with the fire
            // point 0.5 left of the root gives -0.5, reported as 0.5, the same as when facing
            // right.
            float facingAwareWeaponFireX =
                _currentFacing == HorizontalFacing.Left
                    ? -rootWeaponFirePointPosition.x
                    : rootWeaponFirePointPosition.x;

            return new CreatureAnchorLayout2D(
                _layout.TargetPointOffset,
                new WorldOffset2D(
                    facingAwareWeaponFireX,
                    rootWeaponFirePointPosition.y));
        }

        public void ApplyFacing(HorizontalFacing facing)
        {
            EnsurePrepared();
            EnsureFacing(facing);

            ApplyFacingInternal(facing);
        }

        /// <summary>
        /// Does nothing on an instance that was never prepared, so it is safe to call on a fresh
        /// pooled object.
        /// </summary>
        public void ResetForReuse()
        {
            if (!_isPrepared)
            {
                return;
            }

            ApplyFacingInternal(HorizontalFacing.Right);
            _layout = default;
            _isPrepared = false;
        }

        /// <summary>
        /// Null checks come first so the IsChildOf calls below never run on a missing reference.
        /// Transform.IsChildOf is also true for the transform itself, so the ReferenceEquals checks
        /// exclude that case. The rules are: the weapon mount and any fire point lie strictly under
        /// the facing root, and the target point and facing root lie strictly under the entity
        /// root.
        /// </summary>
        public void ValidateConfiguration(Transform entityRoot)
        {
            if (entityRoot == null)
            {
                throw new ArgumentNullException(nameof(entityRoot));
            }

            if (_targetPoint == null)
            {
                throw new InvalidOperationException(
                    "CreatureAnchors2D не содержит Target Point.");
            }

            if (_facingRoot == null)
            {
                throw new InvalidOperationException(
                    "CreatureAnchors2D не содержит Facing Root.");
            }

            if (_weaponMount == null)
            {
                throw new InvalidOperationException(
                    "CreatureAnchors2D не содержит Weapon Mount.");
            }

            if (_weaponFirePoint != null
                && (ReferenceEquals(_weaponFirePoint, _facingRoot)
                    || !_weaponFirePoint.IsChildOf(_facingRoot)))
            {
                throw new InvalidOperationException(
                    "Weapon Fire Point должен находиться внутри Facing Root.");
            }

            if (ReferenceEquals(_targetPoint, entityRoot)
                || !_targetPoint.IsChildOf(entityRoot))
            {
                throw new InvalidOperationException(
                    "Target Point должен быть дочерним объектом корня существа.");
            }

            if (ReferenceEquals(_facingRoot, entityRoot)
                || !_facingRoot.IsChildOf(entityRoot))
            {
                throw new InvalidOperationException(
                    "Facing Root должен быть дочерним объектом корня существа.");
            }

            if (ReferenceEquals(_weaponMount, _facingRoot)
                || !_weaponMount.IsChildOf(_facingRoot))
            {
                throw new InvalidOperationException(
                    "Weapon Mount должен находиться внутри Facing Root.");
            }

            // Keeps the target point outside the mirrored subtree, so flipping facing never moves
            // it.
            if (_targetPoint.IsChildOf(_facingRoot))
            {
                throw new InvalidOperationException(
                    "Target Point не должен зависеть от Facing Root.");
            }

            if (Mathf.Abs(_facingRoot.localScale.x) <= ScaleEpsilon)
            {
                throw new InvalidOperationException(
                    "Facing Root должен иметь ненулевой scale X.");
            }
        }

        /// <summary>
        /// The sign comes only from the facing, and the magnitude comes from the base scale.
        /// Calling this repeatedly with the same facing gives the same result.
        /// </summary>
        private void ApplyFacingInternal(HorizontalFacing facing)
        {
            float scaleSign = facing == HorizontalFacing.Left
                ? -1f
                : 1f;

            Vector3 scale = _baseFacingScale;
            scale.x = Mathf.Abs(scale.x) * scaleSign;
            _facingRoot.localScale = scale;

            _currentFacing = facing;
        }

        private void EnsurePrepared()
        {
            if (!_isPrepared)
            {
                throw new InvalidOperationException(
                    "CreatureAnchors2D ещё не подготовлен.");
            }
        }

        private static void EnsureFacing(HorizontalFacing facing)
        {
            if (facing != HorizontalFacing.Left
                && facing != HorizontalFacing.Right)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(facing),
                    facing,
                    "Facing должен быть Left или Right.");
            }
        }

        /// <summary>
        /// Draws from the serialized references alone, so it works in the editor before any
        /// preparation. The different radii tell the target point, mount and fire point apart.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (!_drawGizmos)
            {
                return;
            }

            if (_targetPoint != null)
            {
                Gizmos.DrawWireSphere(_targetPoint.position, 0.06f);
            }

            if (_weaponMount != null)
            {
                Gizmos.DrawWireSphere(_weaponMount.position, 0.08f);

                if (_targetPoint != null)
                {
                    Gizmos.DrawLine(
                        _weaponMount.position,
                        _targetPoint.position);
                }
            }

            if (_weaponFirePoint != null)
            {
                Gizmos.DrawWireSphere(_weaponFirePoint.position, 0.05f);
            }
        }
    }
}
