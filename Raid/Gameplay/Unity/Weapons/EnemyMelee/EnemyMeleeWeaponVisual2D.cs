/*
 * Poses the enemy melee weapon sprite by rotating its own transform around Z, using the frames the
 * weapon runtime passes in. A ready frame holds the configured rest angle. A committed attack
 * blends from rest to sweep start while preparing, from start to end while active, and from end
 * back to rest while recovering, each driven by the phase's 0..1 progress. Validation, ApplyFrame,
 * ResetToReady and Awake resolve the SpriteRenderer first, and every pose change rejects
 * non-finite angles.
 */
using System;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Weapons.EnemyMelee;
using UnityEngine;

namespace Raid.Gameplay.Unity.Weapons.EnemyMelee
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class EnemyMeleeWeaponVisual2D : MonoBehaviour
    {
        [Header("Presentation")]
        [SerializeField]
        [Range(-180f, 180f)]
        private float _restAngleDegrees = -45f;

        [SerializeField]
        private SpriteRenderer _spriteRenderer;

        public SpriteRenderer SpriteRenderer => _spriteRenderer;

        /// <summary>
        /// Requires a separate child object under the runtime, an assigned sprite and no flipX,
        /// since facing comes from a parent transform.
        /// </summary>
        public void ValidateConfiguration(EnemyMeleeWeaponRuntime2D ownerRuntime)
        {
            if (ownerRuntime == null) throw new ArgumentNullException(nameof(ownerRuntime));
            EnsureRenderer();

            if (transform == ownerRuntime.transform || !transform.IsChildOf(ownerRuntime.transform))
                throw new InvalidOperationException("Enemy Melee Weapon Visual должен находиться на отдельном дочернем GameObject runtime оружия.");
            if (_spriteRenderer.sprite == null)
                throw new InvalidOperationException("Enemy Melee Weapon Visual не содержит назначенный Sprite.");
            if (_spriteRenderer.flipX)
                throw new InvalidOperationException("Enemy melee sprite не должен использовать SpriteRenderer.flipX. Facing задаётся родительским FacingRoot.");
            EnsureFinite(_restAngleDegrees, nameof(_restAngleDegrees));
        }

        public void ApplyFrame(EnemyMeleeWeaponFrame frame)
        {
            if (!frame.IsInitialized) throw new ArgumentException("Weapon frame должен быть инициализирован.", nameof(frame));
            EnsureRenderer();
            // Every applied frame enables the renderer again.
            _spriteRenderer.enabled = true;

            if (frame.IsReady)
            {
                ApplyLocalAngle(_restAngleDegrees);
                return;
            }
            if (!frame.HasCommittedAttack)
                throw new InvalidOperationException("Активная enemy melee presentation не содержит committed attack.");

            EnemyMeleeAttackSnapshot snapshot = frame.AttackSnapshot;
            // Mathf.Lerp clamps this to 0..1, so the pose never passes a phase's endpoints. With
            // rest -45, sweep start 60 and progress 0.5 while preparing, the angle is 7.5.
            float normalized = frame.PhaseProgress01;
            float angleDegrees;

            if (frame.IsPreparing)
            {
                angleDegrees = Mathf.Lerp(_restAngleDegrees, snapshot.SweepStartAngleDegrees, normalized);
            }
            else if (frame.IsActive)
            {
                angleDegrees = Mathf.Lerp(
                    snapshot.SweepStartAngleDegrees,
                    snapshot.SweepEndAngleDegrees,
                    normalized);
            }
            else if (frame.IsRecovering)
            {
                angleDegrees = Mathf.Lerp(
                    snapshot.SweepEndAngleDegrees,
                    _restAngleDegrees,
                    normalized);
            }
            else
            {
                // Any phase other than these three throws.
                throw new InvalidOperationException($"Неподдерживаемая enemy melee presentation-фаза: {frame.Phase}.");
            }

            ApplyLocalAngle(angleDegrees);
        }

        /// <summary>
        /// Needs no frame, so the runtime can park the weapon at rest when it clears a frame or is
        /// reset.
        /// </summary>
        public void ResetToReady()
        {
            EnsureRenderer();
            ApplyLocalAngle(_restAngleDegrees);
            _spriteRenderer.enabled = true;
        }

        private void Awake()
        {
            EnsureRenderer();
            ResetToReady();
        }

        private void OnDisable()
        {
            // Skips the reset when no renderer was ever resolved, instead of throwing from
            // EnsureRenderer during disable.
            if (_spriteRenderer == null) return;
            ResetToReady();
        }

        private void ApplyLocalAngle(float angleDegrees)
        {
            EnsureFinite(angleDegrees, nameof(angleDegrees));
            transform.localRotation = Quaternion.Euler(0f, 0f, angleDegrees);
        }

        private void EnsureRenderer()
        {
            // Falls back to the SpriteRenderer on this GameObject when none is assigned, and
            // caches it for later calls.
            if (_spriteRenderer == null)
                _spriteRenderer = GetComponent<SpriteRenderer>();
            if (_spriteRenderer == null)
                throw new InvalidOperationException("Enemy Melee Weapon Visual требует SpriteRenderer на том же GameObject.");
        }

        private static void EnsureFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным.");
        }
    }
}
