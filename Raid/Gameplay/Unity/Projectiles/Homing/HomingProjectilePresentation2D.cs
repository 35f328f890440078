/*
 * Drives a shader "_Dissolve" value from 0 to 1 on one required SpriteRenderer and any additional
 * ones, writing it through a per-renderer MaterialPropertyBlock so the shared materials are left
 * as they are. Two flags form three phases: idle, dissolving and completed. The owning runtime
 * calls ValidateConfiguration, then PrepareForLaunch at each launch, BeginDissolve at most once
 * per launch, Tick with its fixed delta until IsDissolveCompleted turns true, and ResetForReuse
 * before pooling. Progress advances only through the deltaTime passed to Tick, never from Update,
 * so the gameplay step controls the timing.
 */
using System;
using UnityEngine;

namespace Raid.Gameplay.Unity.Projectiles.Homing
{
    /// <summary>
    /// PlayMode/prefab presentation wrapper for a homing gameplay projectile.
    /// Owns Dissolve progress without making gameplay state depend on
    /// MonoBehaviour timing.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HomingProjectilePresentation2D : MonoBehaviour
    {
        /// <summary>
        /// Cached property id, used both to write the value and, during validation, to check that
        /// every material declares the property.
        /// </summary>
        private static readonly int DissolveId = Shader.PropertyToID("_Dissolve");

        [SerializeField]
        private SpriteRenderer _spriteRenderer;

        /// <summary>
        /// Extra renderers that dissolve in lockstep with the main one. A null array counts as
        /// empty; null entries, the main renderer and duplicates are rejected by validation.
        /// </summary>
        [SerializeField]
        private SpriteRenderer[] _additionalRenderers = Array.Empty<SpriteRenderer>();

        /// <summary>
        /// Seconds the dissolve takes to go from 0 to 1. Zero makes BeginDissolve complete
        /// immediately.
        /// </summary>
        [SerializeField]
        [Min(0.0f)]
        private float _dissolveDuration = 0.35f;

        /// <summary>
        /// Scratch block created lazily by EnsurePropertyBlock, so a SetDissolve01 call that
        /// arrives before Awake still has a block to write through.
        /// </summary>
        private MaterialPropertyBlock _propertyBlock;
        /// <summary>
        /// Seconds since BeginDissolve, capped at _dissolveDuration by Tick.
        /// </summary>
        private float _elapsedTime;
        /// <summary>
        /// Only BeginDissolve sets this flag; CompleteDissolve clears it in the same step that sets
        /// _isCompleted, so the two flags are never both true.
        /// </summary>
        private bool _isDissolving;
        private bool _isCompleted;

        public bool IsDissolveCompleted => _isCompleted;
        public float DissolveDuration => _dissolveDuration;

        /// <summary>
        /// Throws on the first problem found. It checks the main renderer, the duration, then each
        /// renderer's place in the owner's hierarchy and its material.
        /// </summary>
        public void ValidateConfiguration(HomingProjectileRuntime2D ownerRuntime)
        {
            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            if (_spriteRenderer == null)
            {
                throw new InvalidOperationException(
                    "Homing projectile presentation не содержит основной renderer.");
            }

            // The IsFinite check is needed because NaN fails every comparison. An infinite
            // duration would also keep elapsed time from ever reaching it, so completion would
            // never happen.
            if (!IsFinite(_dissolveDuration) || _dissolveDuration < 0.0f)
            {
                throw new InvalidOperationException(
                    "Dissolve duration должна быть конечной и неотрицательной.");
            }

            ValidateRenderer(_spriteRenderer, ownerRuntime, "основной");

            if (_additionalRenderers == null)
            {
                return;
            }

            for (int i = 0; i < _additionalRenderers.Length; i++)
            {
                SpriteRenderer renderer = _additionalRenderers[i];
                if (renderer == null)
                {
                    throw new InvalidOperationException(
                        $"Additional renderer {i.ToString()} " + "не назначен.");
                }

                if (renderer == _spriteRenderer)
                {
                    throw new InvalidOperationException(
                        "Основной renderer не должен повторяться в additional.");
                }

                // Compares against every earlier entry, so a renderer listed twice fails at its
                // second occurrence.
                for (int previousIndex = 0; previousIndex < i; previousIndex++)
                {
                    if (_additionalRenderers[previousIndex] == renderer)
                    {
                        throw new InvalidOperationException(
                            "Additional renderers не должны содержать дубликаты.");
                    }
                }

                ValidateRenderer(
                    renderer,
                    ownerRuntime,
                    $"дополнительный {i.ToString()}");
            }
        }

        /// <summary>
        /// Returns to the idle phase with _Dissolve at 0 for a new flight.
        /// </summary>
        public void PrepareForLaunch()
        {
            _elapsedTime = 0.0f;
            _isDissolving = false;
            _isCompleted = false;
            SetDissolve01(0.0f);
        }

        /// <summary>
        /// A second call throws whether the dissolve is running or done, until PrepareForLaunch or
        /// ResetForReuse clears the flags.
        /// </summary>
        public void BeginDissolve()
        {
            if (_isDissolving || _isCompleted)
            {
                throw new InvalidOperationException(
                    "Dissolve presentation уже был запущен.");
            }

            _elapsedTime = 0.0f;
            _isDissolving = true;
            SetDissolve01(0.0f);

            // With zero duration, IsDissolveCompleted is already true when this returns, without
            // any Tick; the runtime checks for that right after calling.
            if (_dissolveDuration <= 0.0f)
            {
                CompleteDissolve();
            }
        }

        public void Tick(float deltaTime)
        {
            // Validation comes before the phase check, so a bad delta throws even while idle.
            EnsureNonNegativeFinite(deltaTime, nameof(deltaTime));

            if (!_isDissolving || _isCompleted)
            {
                return;
            }

            // Example: duration 0.35, elapsed 0.30 and delta 0.1 give elapsed capped at 0.35, so
            // value is 1 and the completion check below passes exactly.
            _elapsedTime = Mathf.Min(_elapsedTime + deltaTime, _dissolveDuration);
            // Guards the division against a zero duration.
            float value = _dissolveDuration <= 0.0f
                ? 1.0f
                : _elapsedTime / _dissolveDuration;
            SetDissolve01(value);

            if (_elapsedTime >= _dissolveDuration)
            {
                CompleteDissolve();
            }
        }

        /// <summary>
        /// Leaves the same state as PrepareForLaunch; the runtime calls it when returning the
        /// projectile to its pool.
        /// </summary>
        public void ResetForReuse()
        {
            _elapsedTime = 0.0f;
            _isDissolving = false;
            _isCompleted = false;
            SetDissolve01(0.0f);
        }

        private void Awake()
        {
            EnsurePropertyBlock();
            SetDissolve01(0.0f);
        }

        /// <summary>
        /// The final value 1 is written before the flags change, so a completed dissolve always
        /// shows full progress.
        /// </summary>
        private void CompleteDissolve()
        {
            SetDissolve01(1.0f);
            _isDissolving = false;
            _isCompleted = true;
        }

        /// <summary>
        /// Null entries are skipped here, unlike in validation, so writes on an unvalidated object
        /// do not throw.
        /// </summary>
        private void SetDissolve01(float value)
        {
            EnsurePropertyBlock();
            SetRendererDissolve(_spriteRenderer, value);

            if (_additionalRenderers == null)
            {
                return;
            }

            for (int i = 0; i < _additionalRenderers.Length; i++)
            {
                SetRendererDissolve(_additionalRenderers[i], value);
            }
        }

        private void SetRendererDissolve(SpriteRenderer renderer, float value)
        {
            if (renderer == null)
            {
                return;
            }

            // Reading the renderer's current block keeps any other per-renderer overrides; only
            // _Dissolve is replaced.
            _propertyBlock.Clear();
            renderer.GetPropertyBlock(_propertyBlock);
            // Clamp01 keeps the shader input within [0, 1] whatever the caller passes.
            _propertyBlock.SetFloat(DissolveId, Mathf.Clamp01(value));
            renderer.SetPropertyBlock(_propertyBlock);
        }

        private static void ValidateRenderer(
            SpriteRenderer renderer,
            HomingProjectileRuntime2D owner,
            string label)
        {
            if (renderer == null)
            {
                throw new InvalidOperationException(
                    $"Не назначен {label} renderer.");
            }

            Transform rendererTransform = renderer.transform;
            if (rendererTransform != owner.transform
                && !rendererTransform.IsChildOf(owner.transform))
            {
                throw new InvalidOperationException(
                    $"Renderer '{renderer.name}' должен находиться в " +
                    "иерархии projectile.");
            }

            // sharedMaterial is read so that validation does not create a per-renderer material
            // instance, which reading renderer.material would do.
            Material material = renderer.sharedMaterial;
            if (material == null)
            {
                throw new InvalidOperationException(
                    $"Renderer '{renderer.name}' требует material.");
            }

            if (!material.HasProperty(DissolveId))
            {
                throw new InvalidOperationException(
                    $"Material renderer '{renderer.name}' не содержит '_Dissolve'.");
            }
        }

        private void EnsurePropertyBlock()
        {
            _propertyBlock ??= new MaterialPropertyBlock();
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            // The IsFinite check comes first because comparing NaN with zero is false and would
            // let it through.
            if (!IsFinite(value) || value < 0.0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Delta time должен быть конечным и неотрицательным.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
