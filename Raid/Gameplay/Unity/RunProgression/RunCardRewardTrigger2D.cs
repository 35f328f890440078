/*
 * Implements an interactable card reward in a run. While the reward is available and its trigger
 * collider is enabled and active, a player interaction raises InteractionRequested with the reward
 * and the player, leaving all handling to subscribers. Focus toggles a glow by writing
 * _GlowStrength through a MaterialPropertyBlock, but only when the sprite's shared material has
 * that property. ValidateConfiguration checks the scene setup and throws on the first mismatch.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Raid.Gameplay.Unity.Interaction;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Gameplay.Unity.RunProgression
{
    /// <summary>
    /// Интерактивный trigger карточной награды забега с подсветкой при фокусе.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class RunCardRewardTrigger2D : PlayerInteractable2D
    {
        /// <summary>
        /// Resolved once for all instances, so the property block is addressed by ID rather than by
        /// name.
        /// </summary>
        private static readonly int GlowStrengthPropertyId = Shader.PropertyToID("_GlowStrength");

        [SerializeField] private Collider2D _trigger;

        [Header("Emission")]
        [SerializeField, Min(0f)] private float _focusedGlowStrength = 10f;

        private SpriteRenderer _spriteRenderer;
        private MaterialPropertyBlock _materialPropertyBlock;
        private bool _supportsGlow;
        /// <summary>
        /// Starts false, so the reward cannot be interacted with until SetAvailable(true) is
        /// called.
        /// </summary>
        private bool _isAvailable;

        /// <summary>Срабатывает при взаимодействии игрока с наградой.</summary>
        public event Action<RunCardRewardTrigger2D, PlayerRuntime> InteractionRequested;

        public Collider2D Trigger => _trigger;
        public bool IsAvailable => _isAvailable;

        /// <summary>Включает или выключает взаимодействие с наградой без удаления её визуального представления.</summary>
        public void SetAvailable(bool isAvailable)
        {
            // A repeated call with the current value does nothing.
            if (_isAvailable == isAvailable)
            {
                return;
            }

            _isAvailable = isAvailable;
            // Making the reward unavailable also drops interaction focus.
            if (!isAvailable)
            {
                SetInteractionFocused(false);
            }
        }

        /// <summary>
        /// Checks, in order, that the scene is valid, the object belongs to it, the component is
        /// enabled and the object active, and the collider is assigned, on this object, enabled and
        /// a trigger. The base prompt configuration is checked last.
        /// </summary>
        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException("Ожидаемая Unity-сцена должна быть валидной.", nameof(expectedScene));
            }

            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException("RunCardRewardTrigger2D должен принадлежать ожидаемой Unity-сцене.");
            }

            if (!enabled)
            {
                throw new InvalidOperationException("RunCardRewardTrigger2D должен быть включён.");
            }

            if (!gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException("RunCardRewardTrigger2D должен быть активен по умолчанию.");
            }

            if (_trigger == null)
            {
                throw new InvalidOperationException("RunCardRewardTrigger2D не содержит Collider2D.");
            }

            if (_trigger.gameObject != gameObject)
            {
                throw new InvalidOperationException("Reward Collider2D должен находиться на том же GameObject.");
            }

            if (!_trigger.enabled)
            {
                throw new InvalidOperationException("Reward Collider2D должен быть включён.");
            }

            if (!_trigger.isTrigger)
            {
                throw new InvalidOperationException("Reward Collider2D должен работать как trigger.");
            }

            ValidateInteractionPromptConfiguration();
        }

        protected override bool EvaluateCanInteract(PlayerRuntime playerRuntime)
            => _isAvailable && _trigger != null && _trigger.enabled && _trigger.gameObject.activeInHierarchy;

        /// <summary>
        /// Completes synchronously; with no subscribers, the interaction has no effect.
        /// </summary>
        protected override Task OnInteractAsync(PlayerRuntime playerRuntime, CancellationToken cancellationToken)
        {
            InteractionRequested?.Invoke(this, playerRuntime);
            return Task.CompletedTask;
        }

        protected override void OnInteractionFocusChanged(bool isFocused)
        {
            if (!_supportsGlow || _spriteRenderer == null || _materialPropertyBlock == null)
            {
                return;
            }

            // Reads the renderer's current block first so other overridden properties are kept,
            // then sets the glow to the focused strength (10 by default) or to 0.
            _spriteRenderer.GetPropertyBlock(_materialPropertyBlock);
            _materialPropertyBlock.SetFloat(GlowStrengthPropertyId, isFocused ? _focusedGlowStrength : 0f);
            _spriteRenderer.SetPropertyBlock(_materialPropertyBlock);
        }

        /// <summary>
        /// Glow support is decided once from the shared material; if the material lacks
        /// _GlowStrength, focus changes leave the sprite untouched.
        /// </summary>
        protected override void Awake()
        {
            _spriteRenderer = GetComponent<SpriteRenderer>();
            _materialPropertyBlock = new MaterialPropertyBlock();
            var material = _spriteRenderer.sharedMaterial;
            _supportsGlow = material != null && material.HasProperty(GlowStrengthPropertyId);
            base.Awake();
        }
    }
}
