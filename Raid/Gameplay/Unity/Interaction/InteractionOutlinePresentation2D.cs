/*
 * Draws a fading, pulsing outline behind a set of sprites. For each source SpriteRenderer it
 * creates a child object with its own SpriteRenderer that uses the outline material, is scaled up
 * and is sorted behind the source. SetFocused sets a target visibility, and LateUpdate moves the
 * current visibility toward that target in unscaled time, then copies the sprite, sorting and
 * alpha from each source onto its outline every frame. Setup happens lazily and only once, in
 * Awake or the first SetFocused. When the visibility settles at zero, the outline objects are
 * deactivated and the component disables itself so LateUpdate stops running.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Raid.Gameplay.Unity.Interaction
{
    [DisallowMultipleComponent]
    public sealed class InteractionOutlinePresentation2D : MonoBehaviour
    {
        /// <summary>
        /// Visibility or alpha at or below this counts as zero, both for enabling outline renderers
        /// and for deciding when to stop updating.
        /// </summary>
        private const float VisibilityEpsilon = 0.001f;

        [Header("Sources")]
        [SerializeField] private SpriteRenderer[] _sourceRenderers = Array.Empty<SpriteRenderer>();

        [Header("Visual")]
        [SerializeField, Min(1f)] private float _scaleMultiplier = 1.085f;
        /// <summary>
        /// Seconds for a full 0 to 1 fade. Zero makes focusing instant in both SetFocused and
        /// AdvanceVisibility.
        /// </summary>
        [SerializeField, Min(0f)] private float _fadeInDuration = 0.07f;
        /// <summary>
        /// Seconds for a full 1 to 0 fade. Zero makes SetFocused(false) hide at once.
        /// </summary>
        [SerializeField, Min(0f)] private float _fadeOutDuration = 0.1f;
        /// <summary>
        /// Added to each source's sortingOrder and required to be negative. For example, a source
        /// at order 5 with -1 gives the outline order 4, behind the source.
        /// </summary>
        [SerializeField] private int _sortingOrderOffset = -1;
        [SerializeField] private Material _outlineMaterial;

        [Header("Pulse")]
        [SerializeField] private bool _pulseEnabled = true;
        /// <summary>
        /// Lowest value of the pulse factor, so while focused the alpha swings between this
        /// fraction and full.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float _minimumPulseAlpha = 0.8f;
        [SerializeField, Min(0.01f)] private float _pulseDuration = 0.75f;

        /// <summary>
        /// One entry per source renderer, in the same order as _sourceRenderers, built by
        /// EnsureInitialized.
        /// </summary>
        private OutlineEntry[] _entries = Array.Empty<OutlineEntry>();
        /// <summary>
        /// Ranges from 0 to 1 and is multiplied into every outline alpha. AdvanceVisibility moves
        /// it toward _targetVisibility.
        /// </summary>
        private float _currentVisibility;
        private float _targetVisibility;
        private bool _isInitialized;

        /// <summary>
        /// Throws InvalidOperationException at the first broken rule. The rules are: this component
        /// sits on the given root, a material is set, there is at least one distinct non-null
        /// source under that root, and all numbers are finite and in range. It is called from
        /// EnsureInitialized with this component's own transform and by PlayerInteractable2D with
        /// the interactable root.
        /// </summary>
        public void ValidateConfiguration(Transform interactableRoot)
        {
            if (interactableRoot == null)
            {
                throw new ArgumentNullException(nameof(interactableRoot));
            }

            if (transform != interactableRoot)
            {
                throw new InvalidOperationException(
                    "InteractionOutlinePresentation2D должен находиться на корневом GameObject interactable.");
            }

            if (_outlineMaterial == null)
            {
                throw new InvalidOperationException("Interaction outline material не назначен.");
            }

            if (_sourceRenderers is null || _sourceRenderers.Length == 0)
            {
                throw new InvalidOperationException("Interaction outline не содержит source SpriteRenderer.");
            }

            // The IsFinite check is needed because NaN fails every comparison, so `< 1f` alone
            // would let NaN through.
            if (!IsFinite(_scaleMultiplier) || _scaleMultiplier < 1f)
            {
                throw new InvalidOperationException("Scale Multiplier должен быть конечным и не меньше 1.");
            }

            EnsureNonNegativeFinite(_fadeInDuration, nameof(_fadeInDuration));
            EnsureNonNegativeFinite(_fadeOutDuration, nameof(_fadeOutDuration));

            if (_sortingOrderOffset >= 0)
            {
                throw new InvalidOperationException(
                    "Sorting Order Offset должен быть отрицательным, чтобы outline находился позади source sprite.");
            }

            EnsureUnitInterval(_minimumPulseAlpha, nameof(_minimumPulseAlpha));
            if (!IsFinite(_pulseDuration) || _pulseDuration <= 0f)
            {
                throw new InvalidOperationException("Pulse Duration должен быть конечным и положительным.");
            }

            // Rejects a renderer listed twice, which would otherwise get two outline children.
            HashSet<SpriteRenderer> uniqueSources = new();
            for (int index = 0; index < _sourceRenderers.Length; index++)
            {
                SpriteRenderer source = _sourceRenderers[index];
                if (source == null)
                {
                    throw new InvalidOperationException("Interaction outline source не должен быть null.");
                }

                if (!uniqueSources.Add(source))
                {
                    throw new InvalidOperationException(
                        $"SpriteRenderer '{source.name}' добавлен в Interaction Outline более одного раза.");
                }

                Transform sourceTransform = source.transform;
                // A source may be the root itself or any descendant of it.
                if (sourceTransform != interactableRoot && !sourceTransform.IsChildOf(interactableRoot))
                {
                    throw new InvalidOperationException(
                        $"SpriteRenderer '{source.name}' не принадлежит текущему interactable.");
                }
            }
        }

        /// <summary>
        /// Focusing activates the outline objects and enables the component so LateUpdate can fade
        /// in. With a zero fade-in, visibility jumps straight to full. Unfocusing either hides at
        /// once, when fade-out is zero or nothing is visible, or keeps LateUpdate running to fade
        /// out.
        /// </summary>
        public void SetFocused(bool isFocused)
        {
            // This can run before this component's Awake, for example from
            // PlayerInteractable2D.Awake, so setup is done lazily here.
            EnsureInitialized();

            _targetVisibility = isFocused ? 1f : 0f;
            if (isFocused)
            {
                SetRuntimeRootsActive(true);
                // Re-enables LateUpdate, which HideImmediate or the end of a fade turned off.
                enabled = true;

                if (_fadeInDuration <= 0f)
                {
                    _currentVisibility = 1f;
                    // Syncs right away so the outline is at full alpha this frame, without waiting
                    // for LateUpdate.
                    SynchronizeEntries();
                }

                return;
            }

            if (_fadeOutDuration <= 0f)
            {
                HideImmediate();
                return;
            }

            // The outline is still partly visible, so LateUpdate fades it out from its current
            // value and deactivates everything once it reaches zero.
            if (_currentVisibility > VisibilityEpsilon)
            {
                enabled = true;
                return;
            }

            HideImmediate();
        }

        private void Awake()
        {
            // If SetFocused already set this component up, and may have focused it, skip the hide
            // so that state is kept.
            if (_isInitialized)
            {
                return;
            }

            EnsureInitialized();
            HideImmediate();
        }

        /// <summary>
        /// Copies source renderer changes made during Update in the same frame. Once both the
        /// target and current visibility are about zero, it deactivates the outlines and turns
        /// itself off.
        /// </summary>
        private void LateUpdate()
        {
            AdvanceVisibility();
            SynchronizeEntries();

            if (_targetVisibility > VisibilityEpsilon || _currentVisibility > VisibilityEpsilon)
            {
                return;
            }

            SetRuntimeRootsActive(false);
            enabled = false;
        }

        /// <summary>
        /// Runs on every disable, including the self-disable in HideImmediate and LateUpdate. It
        /// drops visibility and target to zero and syncs, so outline alpha ends at zero. Before
        /// setup there are no outlines to touch, so it returns early.
        /// </summary>
        private void OnDisable()
        {
            if (!_isInitialized)
            {
                return;
            }

            _currentVisibility = 0f;
            _targetVisibility = 0f;
            ApplyVisibility();
        }

        /// <summary>
        /// Moves 1/duration per second of unscaled time. For example, with a 0.07 s fade-in and
        /// 0.016 s frames the step is about 0.229, so 0 reaches 1 in about five frames. Because
        /// unscaled time is used, fades keep running while Time.timeScale is 0.
        /// </summary>
        private void AdvanceVisibility()
        {
            // Snaps to the target so tiny float remainders don't keep the fade alive.
            if (Mathf.Approximately(_currentVisibility, _targetVisibility))
            {
                _currentVisibility = _targetVisibility;
                return;
            }

            // The direction of travel picks which duration applies.
            float duration = _targetVisibility > _currentVisibility ? _fadeInDuration : _fadeOutDuration;
            if (duration <= 0f)
            {
                _currentVisibility = _targetVisibility;
                return;
            }

            float deltaTime = Time.unscaledDeltaTime;
            float moveAmount = deltaTime / duration;
            _currentVisibility = Mathf.MoveTowards(_currentVisibility, _targetVisibility, moveAmount);
        }

        /// <summary>
        /// Validation throws before any outline object is created. A bad configuration therefore
        /// creates nothing and leaves _isInitialized false, so each later call validates again.
        /// </summary>
        private void EnsureInitialized()
        {
            if (_isInitialized)
            {
                return;
            }

            ValidateConfiguration(transform);
            _entries = new OutlineEntry[_sourceRenderers.Length];
            for (int index = 0; index < _sourceRenderers.Length; index++)
            {
                _entries[index] = CreateEntry(_sourceRenderers[index]);
            }

            _currentVisibility = 0f;
            _targetVisibility = 0f;
            _isInitialized = true;
        }

        /// <summary>
        /// The child is named after the source and shares its layer. It is parented with no offset
        /// or rotation, so it follows the source's movement and scale. It is synced once and then
        /// left inactive until focus.
        /// </summary>
        private OutlineEntry CreateEntry(SpriteRenderer source)
        {
            GameObject outlineObject = new GameObject(source.gameObject.name + "_InteractionOutline");
            outlineObject.layer = source.gameObject.layer;

            Transform outlineTransform = outlineObject.transform;
            outlineTransform.SetParent(source.transform, false);
            outlineTransform.localPosition = Vector3.zero;
            outlineTransform.localRotation = Quaternion.identity;
            outlineTransform.localScale = new Vector3(_scaleMultiplier, _scaleMultiplier, 1f);

            SpriteRenderer outlineRenderer = outlineObject.AddComponent<SpriteRenderer>();
            outlineRenderer.sharedMaterial = _outlineMaterial;

            OutlineEntry entry = new(source, outlineObject, outlineRenderer);
            SynchronizeEntry(entry);
            outlineObject.SetActive(false);
            return entry;
        }

        private void SynchronizeEntries()
        {
            for (int index = 0; index < _entries.Length; index++)
            {
                SynchronizeEntry(_entries[index]);
            }
        }

        /// <summary>
        /// Copies the sprite and its drawing and sorting settings on every call, so animated or
        /// swapped sprites stay matched. RGB stays white, and alpha is visibility × source alpha ×
        /// pulse. For example, 0.5 × 1 × 0.8 gives 0.4.
        /// </summary>
        private void SynchronizeEntry(OutlineEntry entry)
        {
            SpriteRenderer source = entry.Source;
            SpriteRenderer outline = entry.Outline;

            outline.sprite = source.sprite;
            outline.flipX = source.flipX;
            outline.flipY = source.flipY;
            outline.drawMode = source.drawMode;
            outline.size = source.size;
            outline.tileMode = source.tileMode;
            outline.adaptiveModeThreshold = source.adaptiveModeThreshold;
            outline.maskInteraction = source.maskInteraction;
            outline.sortingLayerID = source.sortingLayerID;
            outline.sortingOrder = source.sortingOrder + _sortingOrderOffset;
            outline.spriteSortPoint = source.spriteSortPoint;

            float pulseMultiplier = CalculatePulseMultiplier();
            Color color = Color.white;
            color.a = _currentVisibility * source.color.a * pulseMultiplier;
            outline.color = color;
            // The outline renderer is switched off when the source is disabled, has no sprite, or
            // the alpha is about zero.
            outline.enabled = source.enabled && source.sprite != null && color.a > VisibilityEpsilon;
        }

        /// <summary>
        /// Turns unscaled time into a sine wave with one cycle every _pulseDuration seconds, maps
        /// it to 0..1, then lerps from the minimum to 1. At a quarter cycle the wave is 1, giving
        /// 1. At three quarters it is 0, giving 0.8 with the default. Returns 1 when pulsing is off
        /// or the target is zero, so fade-outs are not modulated.
        /// </summary>
        private float CalculatePulseMultiplier()
        {
            if (!_pulseEnabled || _targetVisibility <= VisibilityEpsilon)
            {
                return 1f;
            }

            float phase = Time.unscaledTime / _pulseDuration;
            float wave = 0.5f + 0.5f * Mathf.Sin(phase * Mathf.PI * 2f);
            return Mathf.Lerp(_minimumPulseAlpha, 1f, wave);
        }

        /// <summary>
        /// Pushes the current visibility values to every outline renderer. It is used after
        /// visibility has been forced to zero.
        /// </summary>
        private void ApplyVisibility()
        {
            if (_entries is null)
            {
                return;
            }

            SynchronizeEntries();
        }

        /// <summary>
        /// Zeroes both visibility values, syncs the renderers to alpha zero, deactivates the
        /// outline objects and disables the component, which also triggers OnDisable.
        /// </summary>
        private void HideImmediate()
        {
            _currentVisibility = 0f;
            _targetVisibility = 0f;
            ApplyVisibility();
            SetRuntimeRootsActive(false);
            enabled = false;
        }

        /// <summary>
        /// Calls SetActive only on objects whose activeSelf differs from the requested state.
        /// </summary>
        private void SetRuntimeRootsActive(bool isActive)
        {
            if (_entries is null)
            {
                return;
            }

            for (int index = 0; index < _entries.Length; index++)
            {
                GameObject root = _entries[index].Root;
                if (root.activeSelf != isActive)
                {
                    root.SetActive(isActive);
                }
            }
        }

        private static void EnsureNonNegativeFinite(float value, string fieldName)
        {
            if (!IsFinite(value) || value < 0f)
            {
                throw new InvalidOperationException(
                    $"Параметр '{fieldName}' должен быть конечным и неотрицательным.");
            }
        }

        private static void EnsureUnitInterval(float value, string fieldName)
        {
            if (!IsFinite(value) || value is < 0f or > 1f)
            {
                throw new InvalidOperationException(
                    $"Параметр '{fieldName}' должен находиться в диапазоне [0, 1].");
            }
        }

        private static void EnsureColor(Color color, string fieldName)
        {
            if (!IsFinite(color.r) || !IsFinite(color.g) || !IsFinite(color.b) || !IsFinite(color.a) ||
                color.r is < 0f or > 1f || color.g is < 0f or > 1f || color.b is < 0f or > 1f ||
                color.a is < 0f or > 1f)
            {
                throw new InvalidOperationException(
                    $"Параметр '{fieldName}' должен содержать конечные компоненты в диапазоне [0, 1].");
            }
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Pairs a source renderer with the object created for it and that object's renderer. Root
        /// is what gets activated or deactivated, and Outline is what gets synced.
        /// </summary>
        private sealed class OutlineEntry
        {
            public OutlineEntry(SpriteRenderer source, GameObject root, SpriteRenderer outline)
            {
                Source = source;
                Root = root;
                Outline = outline;
            }

            public SpriteRenderer Source { get; }
            public GameObject Root { get; }
            public SpriteRenderer Outline { get; }
        }
    }
}
