/*
 * Draws the ground-blade sprite so that it seems to grow out of the committed attack box as the
 * damage area expands. Each active frame turns the damage box's share of the full attack extent
 * into a reveal value from 0 to 1. That value places the sprite, drives the _Reveal01 shader
 * property, and goes with a flip and rotation chosen from the facing and the parent's mirroring.
 * The world position is cached so LateTick can pin the sprite there again after the parent has
 * moved. HideImmediate undoes rotation, reveal and visibility on inactive frames, on Awake and on
 * disable.
 */
using System;
using Raid.Gameplay.Space;
using Raid.Gameplay.Unity.Weapons.PlayerMelee;
using Raid.Gameplay.Weapons.PlayerMelee;
using UnityEngine;

namespace Raid.Gameplay.Unity.Weapons.GroundBlades
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class PlayerGroundBladesWeaponVisual2D : MonoBehaviour
    {
        /// <summary>
        /// Parent world X scales at or below this magnitude count as degenerate, because their sign
        /// cannot decide mirroring.
        /// </summary>
        private const float FacingScaleEpsilon = 0.0001f;
        private static readonly int Reveal01Id = Shader.PropertyToID("_Reveal01");
        /// <summary>
        /// Quarter turn about Z for horizontal attacks; ApplyGeometryRotation flips its sign
        /// depending on facing and parent mirroring.
        /// </summary>
        private const float HorizontalRotationDegrees = -90f;

        [SerializeField]
        private SpriteRenderer _spriteRenderer;

        /// <summary>
        /// Created lazily and reused for every reveal update, so per-renderer values change without
        /// touching the shared material.
        /// </summary>
        private MaterialPropertyBlock _propertyBlock;
        /// <summary>
        /// Rotation from before any attack rotation; horizontal rotations are composed on top of
        /// it, and hiding restores it.
        /// </summary>
        private Quaternion _baseLocalRotation;
        private Vector3 _currentWorldPosition;
        private float _reveal01;
        private bool _hasBaseLocalRotation;
        private bool _hasCurrentWorldPosition;

        public SpriteRenderer SpriteRenderer => _spriteRenderer;
        public float Reveal01 => _reveal01;
        public bool IsVisible => _spriteRenderer != null && _spriteRenderer.enabled;

        /// <summary>
        /// Captures the base rotation before anything can rotate the transform, then starts hidden
        /// until the first active frame.
        /// </summary>
        private void Awake()
        {
            EnsureRenderer();
            EnsurePropertyBlock();
            _baseLocalRotation = transform.localRotation;
            _hasBaseLocalRotation = true;
            HideImmediate();
        }

        public void ValidateConfiguration(PlayerMeleeWeaponRuntime2D ownerRuntime)
        {
            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            EnsureRenderer();

            if (transform == ownerRuntime.transform || !transform.IsChildOf(ownerRuntime.transform))
            {
                throw new InvalidOperationException("Melee Visual должен находиться на отдельном дочернем GameObject runtime оружия.");
            }
        }

        /// <summary>
        /// Hides on any frame without active damage; otherwise orients, positions and reveals the
        /// sprite, and only then enables the renderer.
        /// </summary>
        public void ApplyFrame(PlayerMeleeWeaponFrame frame)
        {
            if (!frame.IsInitialized)
            {
                throw new ArgumentException("Weapon frame должен быть инициализирован.", nameof(frame));
            }

            EnsureRenderer();
            EnsureBaseLocalRotation();

            if (!frame.IsDamageActive)
            {
                HideImmediate();
                return;
            }

            PlayerMeleeAttackSnapshot attackSnapshot = frame.AttackSnapshot;
            PlayerMeleeDamageGeometry damageGeometry = frame.DamageGeometry;
            float reveal01 = CalculateReveal01(attackSnapshot, damageGeometry);

            // Both steps compare the committed facing with the sign of the parent's world X scale,
            // so the result is relative to any mirroring inherited from the parent.
            ApplyCommittedFacing(attackSnapshot.Facing);
            ApplyGeometryRotation(attackSnapshot.GeometryMode, attackSnapshot.Facing);

            _currentWorldPosition = CalculateEmergenceWorldPosition(attackSnapshot, reveal01);
            _hasCurrentWorldPosition = true;
            transform.position = _currentWorldPosition;
            SetReveal01(reveal01);
            _spriteRenderer.enabled = true;
        }

        /// <summary>
        /// Restores the cached world position while visible, keeping the blade fixed in world space
        /// if the parent moved after ApplyFrame; does nothing once hidden or before the first
        /// active frame.
        /// </summary>
        public void LateTick()
        {
            if (!_hasCurrentWorldPosition || _spriteRenderer == null || !_spriteRenderer.enabled)
            {
                return;
            }

            transform.position = _currentWorldPosition;
        }

        /// <summary>
        /// Can run before Awake or without a renderer: rotation is restored only once a base
        /// rotation exists, and the renderer is disabled only when assigned.
        /// </summary>
        public void HideImmediate()
        {
            _hasCurrentWorldPosition = false;
            if (_hasBaseLocalRotation)
            {
                transform.localRotation = _baseLocalRotation;
            }

            SetReveal01(0f);

            if (_spriteRenderer != null)
            {
                _spriteRenderer.enabled = false;
            }
        }

        private void OnDisable()
        {
            HideImmediate();
        }

        /// <summary>
        /// Measures how much of the full attack extent the damage box covers along the growth axis:
        /// width for horizontal, height for vertical. Example: damage width 1.5 of attack width 3
        /// gives 0.5; results are clamped to 0–1.
        /// </summary>
        private static float CalculateReveal01(
            PlayerMeleeAttackSnapshot attackSnapshot,
            PlayerMeleeDamageGeometry damageGeometry)
        {
            return attackSnapshot.GeometryMode switch
            {
                PlayerMeleeAttackGeometryMode.Horizontal =>
                    Mathf.Clamp01(damageGeometry.Width / attackSnapshot.Width),
                PlayerMeleeAttackGeometryMode.Vertical =>
                    Mathf.Clamp01(damageGeometry.Height / attackSnapshot.Height),
                _ => throw new InvalidOperationException("Melee geometry mode не поддерживается visual.")
            };
        }

        private Vector3 CalculateEmergenceWorldPosition(
            PlayerMeleeAttackSnapshot attackSnapshot,
            float reveal01)
        {
            return attackSnapshot.GeometryMode switch
            {
                PlayerMeleeAttackGeometryMode.Horizontal => CalculateHorizontalWorldPosition(attackSnapshot, reveal01),
                PlayerMeleeAttackGeometryMode.Vertical => CalculateVerticalWorldPosition(attackSnapshot, reveal01),
                _ => throw new InvalidOperationException("Melee geometry mode не поддерживается visual.")
            };
        }

        /// <summary>
        /// Slides the sprite up from below the box's bottom edge. With FullCenter.Y 0 and Height 2,
        /// bottomY is -1; reveal 0 puts the center at -2 (top touching the bottom edge), 0.5 at -1,
        /// and 1 at 0, matching the full box.
        /// </summary>
        private Vector3 CalculateVerticalWorldPosition(
            PlayerMeleeAttackSnapshot attackSnapshot,
            float reveal01)
        {
            float bottomY = attackSnapshot.FullCenter.Y - attackSnapshot.Height * 0.5f;
            float centerY = bottomY - attackSnapshot.Height * 0.5f + attackSnapshot.Height * reveal01;
            return new Vector3(
                attackSnapshot.FullCenter.X,
                centerY,
                transform.position.z);
        }

        /// <summary>
        /// Slides the sprite out from the edge behind the facing direction. Facing right with
        /// FullCenter.X 0 and Width 4, nearEdge is -2 and the center moves from -4 at reveal 0 to 0
        /// at reveal 1; facing left mirrors this, from 4 down to 0.
        /// </summary>
        private Vector3 CalculateHorizontalWorldPosition(
            PlayerMeleeAttackSnapshot attackSnapshot,
            float reveal01)
        {
            float facingSign = attackSnapshot.Facing == HorizontalFacing.Left ? -1f : 1f;

            float nearEdge = attackSnapshot.FullCenter.X - facingSign * attackSnapshot.Width * 0.5f;
            float centerX = nearEdge - facingSign * attackSnapshot.Width * 0.5f + facingSign * attackSnapshot.Width * reveal01;

            return new Vector3(
                centerX,
                attackSnapshot.FullCenter.Y,
                transform.position.z);
        }

        /// <summary>
        /// Horizontal uses -90 when parent mirroring matches a left facing (unmirrored parent
        /// facing right, or mirrored parent facing left) and +90 otherwise, applied on the base
        /// rotation. Vertical restores the base rotation; other modes throw.
        /// </summary>
        private void ApplyGeometryRotation(PlayerMeleeAttackGeometryMode geometryMode, HorizontalFacing committedFacing)
        {
            switch (geometryMode)
            {
                case PlayerMeleeAttackGeometryMode.Horizontal:
                    bool isParentMirrored = IsParentMirrored();
                    bool isCommittedFacingLeft = committedFacing == HorizontalFacing.Left;
                    float rotationDegrees = isParentMirrored == isCommittedFacingLeft
                        ? HorizontalRotationDegrees
                        : -HorizontalRotationDegrees;

                    transform.localRotation = _baseLocalRotation * Quaternion.Euler(0f, 0f, rotationDegrees);
                    return;

                case PlayerMeleeAttackGeometryMode.Vertical:
                    transform.localRotation = _baseLocalRotation;
                    return;
                default:
                    throw new InvalidOperationException("Melee geometry mode не поддерживается visual.");
            }
        }

        /// <summary>
        /// flipX is set only when facing and mirroring disagree, since a negative parent X scale
        /// already mirrors the sprite for a left facing.
        /// </summary>
        private void ApplyCommittedFacing(HorizontalFacing committedFacing)
        {
            bool isParentMirrored = IsParentMirrored();
            bool isCommittedFacingLeft = committedFacing == HorizontalFacing.Left;

            _spriteRenderer.flipX = isParentMirrored != isCommittedFacingLeft;
        }

        /// <summary>
        /// A missing parent counts as unmirrored; a near-zero world X scale throws because its sign
        /// is meaningless.
        /// </summary>
        private bool IsParentMirrored()
        {
            Transform parent = transform.parent;
            float parentScaleX = parent != null ? parent.lossyScale.x : 1f;
            if (Mathf.Abs(parentScaleX) <= FacingScaleEpsilon)
            {
                throw new InvalidOperationException("Родитель Melee Visual имеет нулевой world scale X.");
            }

            return parentScaleX < 0f;
        }

        /// <summary>
        /// Stores the clamped value even without a renderer; reading the existing block first keeps
        /// other per-renderer properties already set on it.
        /// </summary>
        private void SetReveal01(float reveal01)
        {
            _reveal01 = Mathf.Clamp01(reveal01);

            if (_spriteRenderer == null)
            {
                return;
            }

            EnsurePropertyBlock();
            _spriteRenderer.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetFloat(Reveal01Id, _reveal01);
            _spriteRenderer.SetPropertyBlock(_propertyBlock);
        }

        private void EnsureRenderer()
        {
            if (_spriteRenderer == null)
            {
                _spriteRenderer = GetComponent<SpriteRenderer>();
            }

            if (_spriteRenderer == null)
            {
                throw new InvalidOperationException("Melee Visual требует SpriteRenderer на том же GameObject.");
            }
        }

        private void EnsurePropertyBlock()
        {
            _propertyBlock ??= new MaterialPropertyBlock();
        }

        /// <summary>
        /// Captures the base rotation if ApplyFrame arrives before Awake; once captured it is never
        /// overwritten, so later attack rotations never become the base.
        /// </summary>
        private void EnsureBaseLocalRotation()
        {
            if (_hasBaseLocalRotation)
            {
                return;
            }

            _baseLocalRotation = transform.localRotation;
            _hasBaseLocalRotation = true;
        }
    }
}
