/*
 * Plays an enemy's death dissolve by writing a 0..1 value to the "_Dissolve" shader property on a
 * main SpriteRenderer and optional extra renderers through one shared MaterialPropertyBlock.
 * Validation requires every renderer to sit strictly under the EnemyRuntime and to use a material
 * that exposes that property. BeginDeath moves the state from Idle to Playing, and Tick advances
 * elapsed time until it reaches Duration, then sets dissolve to 1 and switches to Completed; a
 * zero duration completes inside BeginDeath. ResetForReuse returns to Idle with dissolve 0 and
 * requires Initialize again.
 */
using System;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;

namespace Raid.Gameplay.Unity.Presentation
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class EnemyDeathPresentation2D : MonoBehaviour
    {
        /// <summary>
        /// Property id resolved once and used both for validation and for writing values.
        /// </summary>
        private static readonly int DissolveId =
            Shader.PropertyToID("_Dissolve");

        [Header("Renderers")]
        [SerializeField]
        private SpriteRenderer _spriteRenderer;
        
        /// <summary>
        /// Extra renderers dissolved in step with the main one; null entries fail validation but
        /// are skipped when values are written.
        /// </summary>
        [SerializeField]
        private SpriteRenderer[] _additionalRenderers = Array.Empty<SpriteRenderer>();
        
        [Header("Timing")]
        [SerializeField]
        [Min(0f)]
        private float _duration = 0.45f;

        /// <summary>
        /// A single block is reused for every renderer; it is cleared and refilled from each
        /// renderer before writing, so values do not carry over between renderers.
        /// </summary>
        private MaterialPropertyBlock _propertyBlock;
        
        /// <summary>
        /// Seconds since BeginDeath, capped at _duration.
        /// </summary>
        private float _elapsedTime;
        
        /// <summary>
        /// Last value written, always within 0..1.
        /// </summary>
        private float _dissolve01;
        
        private bool _isInitialized;

        public SpriteRenderer SpriteRenderer => _spriteRenderer;

        public float Duration => _duration;

        public float Dissolve01 => _dissolve01;

        public bool IsInitialized => _isInitialized;

        public EnemyDeathPresentationState State { get; private set; }

        /// <summary>
        /// Throws on the first failed check; the only side effect is EnsureRenderer filling a
        /// missing main renderer reference from this GameObject.
        /// </summary>
        public void ValidateConfiguration(EnemyRuntime ownerRuntime)
        {
            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            EnsureRenderer();

            // A strict descendant of the enemy is required, since IsChildOf also accepts the
            // transform itself.
            if (transform == ownerRuntime.transform
                || !transform.IsChildOf(ownerRuntime.transform))
            {
                throw new InvalidOperationException(
                    "EnemyDeathPresentation2D должен находиться в дочерней иерархии EnemyRuntime.");
            }

            if (!IsFinite(_duration) || _duration < 0f)
            {
                throw new InvalidOperationException(
                    "Длительность death presentation должна быть конечной и неотрицательной.");
            }

            ValidateDissolveRenderer(
                _spriteRenderer,
                ownerRuntime,
                "основной");

            ValidateAdditionalRenderers(ownerRuntime);
        }

        public void Initialize(EnemyRuntime ownerRuntime)
        {
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    "EnemyDeathPresentation2D уже инициализирован.");
            }

            ValidateConfiguration(ownerRuntime);

            // The block may not exist yet if Awake has not run.
            EnsurePropertyBlock();

            _elapsedTime = 0f;
            State = EnemyDeathPresentationState.Idle;

            // Writes dissolve 0 to every renderer on each Initialize.
            SetDissolve01(0f);

            _isInitialized = true;
        }

        /// <summary>
        /// Allowed only from Idle, so a death cannot restart while Playing or after Completed
        /// without ResetForReuse.
        /// </summary>
        public void BeginDeath()
        {
            EnsureInitialized();

            if (State != EnemyDeathPresentationState.Idle)
            {
                throw new InvalidOperationException(
                    "Death presentation можно запустить только из состояния Idle.");
            }

            _elapsedTime = 0f;
            SetDissolve01(0f);

            // With zero duration there is nothing to animate, so the value jumps straight to 1 and
            // Tick never sees Playing.
            if (_duration <= 0f)
            {
                SetDissolve01(1f);
                State = EnemyDeathPresentationState.Completed;
                return;
            }

            State = EnemyDeathPresentationState.Playing;
        }

        public void Tick(float deltaTime)
        {
            EnsureInitialized();
            EnsureDeltaTime(deltaTime, nameof(deltaTime));

            if (State != EnemyDeathPresentationState.Playing)
            {
                return;
            }

            // Example: duration 0.45, elapsed 0.3 and delta 0.2 give min(0.5, 0.45) = 0.45,
            // progress 1, then Completed; a delta of 0.1 instead gives 0.4, progress about 0.89,
            // still Playing.
            _elapsedTime = Mathf.Min(_elapsedTime + deltaTime, _duration);

            // Guards the division when duration is zero.
            float progress = _duration <= 0f
                ? 1f
                : _elapsedTime / _duration;

            SetDissolve01(progress);

            if (_elapsedTime < _duration)
            {
                return;
            }

            // Writes exactly 1 so the final value does not depend on the division.
            SetDissolve01(1f);
            State = EnemyDeathPresentationState.Completed;
        }

        public void ResetForReuse()
        {
            EnsureInitialized();

            SetDissolve01(0f);

            _elapsedTime = 0f;
            State = EnemyDeathPresentationState.Idle;
            _isInitialized = false;
        }

        /// <summary>
        /// Writes dissolve 0 on load, so the renderers start undissolved even before Initialize.
        /// </summary>
        private void Awake()
        {
            EnsureRenderer();
            EnsurePropertyBlock();
            SetDissolve01(0f);
        }

        /// <summary>
        /// Clamps before storing, so callers may pass any value; it resolves the renderer and block
        /// itself, which lets Awake call it before any validation.
        /// </summary>
        private void SetDissolve01(float dissolve01)
        {
            _dissolve01 = Mathf.Clamp01(dissolve01);

            EnsureRenderer();
            EnsurePropertyBlock();

            SetRendererDissolve(_spriteRenderer, _dissolve01);

            if (_additionalRenderers == null)
            {
                return;
            }

            for (int i = 0; i < _additionalRenderers.Length; i++)
            {
                SpriteRenderer rendererValue = _additionalRenderers[i];

                if (rendererValue == null)
                {
                    continue;
                }

                SetRendererDissolve(rendererValue, _dissolve01);
            }
        }

        private void SetRendererDissolve(
            SpriteRenderer rendererValue,
            float dissolve01)
        {
            if (rendererValue == null)
            {
                return;
            }

            // Clearing the block and then reading the renderer's own block keeps any other
            // properties the renderer already carries and replaces only _Dissolve.
            _propertyBlock.Clear();

            rendererValue.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetFloat(DissolveId, dissolve01);

            rendererValue.SetPropertyBlock(_propertyBlock);
        }

        private void ValidateAdditionalRenderers(EnemyRuntime ownerRuntime)
        {
            if (_additionalRenderers == null)
            {
                return;
            }

            for (int i = 0; i < _additionalRenderers.Length; i++)
            {
                SpriteRenderer rendererValue = _additionalRenderers[i];

                if (rendererValue == null)
                {
                    throw new InvalidOperationException(
                        $"Additional death renderer с индексом {i} не назначен.");
                }

                if (rendererValue == _spriteRenderer)
                {
                    throw new InvalidOperationException(
                        "Основной death renderer не должен повторяться в additional renderers.");
                }

                // Pairwise check against earlier entries, quadratic in the array length.
                for (int j = 0; j < i; j++)
                {
                    if (_additionalRenderers[j] == rendererValue)
                    {
                        throw new InvalidOperationException(
                            "Additional death renderers не должны содержать дубликаты.");
                    }
                }

                ValidateDissolveRenderer(
                    rendererValue,
                    ownerRuntime,
                    $"дополнительный {i}");
            }
        }

        private static void ValidateDissolveRenderer(
            SpriteRenderer rendererValue,
            EnemyRuntime ownerRuntime,
            string rendererName)
        {
            if (rendererValue == null)
            {
                throw new InvalidOperationException(
                    $"Не назначен {rendererName} SpriteRenderer death presentation.");
            }

            if (rendererValue.transform == ownerRuntime.transform
                || !rendererValue.transform.IsChildOf(ownerRuntime.transform))
            {
                throw new InvalidOperationException(
                    $"Death renderer '{rendererValue.name}' должен находиться в дочерней иерархии EnemyRuntime.");
            }

            Material material = rendererValue.sharedMaterial;

            if (material == null)
            {
                throw new InvalidOperationException(
                    $"Death renderer '{rendererValue.name}' требует назначенный material.");
            }

            if (!material.HasProperty(DissolveId))
            {
                throw new InvalidOperationException(
                    $"Material renderer '{rendererValue.name}' не содержит shader property '_Dissolve'.");
            }
        }

        /// <summary>
        /// Falls back to the SpriteRenderer on this GameObject, which RequireComponent keeps
        /// present, and throws if there is still none.
        /// </summary>
        private void EnsureRenderer()
        {
            if (_spriteRenderer == null)
            {
                _spriteRenderer = GetComponent<SpriteRenderer>();
            }

            if (_spriteRenderer == null)
            {
                throw new InvalidOperationException(
                    "EnemyDeathPresentation2D требует SpriteRenderer на том же GameObject.");
            }
        }

        private void EnsurePropertyBlock()
        {
            if (_propertyBlock == null)
            {
                _propertyBlock = new MaterialPropertyBlock();
            }
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    "EnemyDeathPresentation2D не инициализирован.");
            }
        }

        private static void EnsureDeltaTime(
            float deltaTime,
            string parameterName)
        {
            if (!IsFinite(deltaTime) || deltaTime < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    deltaTime,
                    "Delta time должен быть конечным и неотрицательным.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
