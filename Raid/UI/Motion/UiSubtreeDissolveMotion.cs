/*
 * Animates a UI Toolkit element and its descendants in and out with a dissolve shader, or with
 * root opacity when no source material was given. Descendants are collected once in the
 * constructor. On demand the source material is cloned, given a per-instance phase, and set as the
 * inline material of every collected element, so each step writes one _DissolveProgress value plus
 * the root's screen bounds. RevealAsync moves progress from the hidden value to the visible value
 * with smoothstep easing, and HideAsync moves it back linearly. Both poll time across Task.Yield
 * and a caller cancellation callback. On completion, and in SetVisibleImmediate and Dispose, the
 * material is removed from the subtree and the copy is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace Raid.UI.Motion
{
    /// <summary>
    /// Воспроизводит dissolve-появление и исчезновение для UI Toolkit-поддерева.
    ///
    /// Представление сохраняется как целый UI-объект. Все поверхности поддерева получают
    /// одну общую runtime-копию материала, поэтому на каждый кадр обновляется один набор
    /// shader properties. Если материал не задан, используется opacity fallback.
    /// </summary>
    public sealed class UiSubtreeDissolveMotion : IDisposable
    {
        private const string DissolveProgressProperty = "_DissolveProgress";
        private const string MaterialPhaseProperty = "_MaterialPhase";
        private const string CardScreenBottomProperty = "_CardScreenBottom";
        private const string CardScreenInvHeightProperty = "_CardScreenInvHeight";
        private const string DissolveReverseYProperty = "_DissolveReverseY";
        /// <summary>
        /// Progress endpoints lie past 0 and 1 (−0.05 and 1.15); every dissolve animation starts
        /// and ends exactly on one of these two values.
        /// </summary>
        private const float VisibleProgress = -0.05f;
        private const float HiddenProgress = 1.15f;
        /// <summary>
        /// Phase offsets step by 7.137 and wrap at 20: the first instance gets 7.137, the second
        /// 14.274, and the third 21.411 − 20 = 1.411.
        /// </summary>
        private const float MaterialPhaseRange = 20f;
        private const float MaterialPhaseStride = 7.137f;
        private const float MinCardScreenHeight = 0.0001f;
        /// <summary>
        /// Shared by all instances; each constructor call advances it by one.
        /// </summary>
        private static int _nextMaterialPhaseSeed;

        private readonly VisualElement _root;
        private readonly Material _sourceMaterial;
        private readonly int _dissolveProgressPropertyId;
        private readonly int _materialPhasePropertyId;
        private readonly int _cardScreenBottomPropertyId;
        private readonly int _cardScreenInvHeightPropertyId;
        private readonly int _dissolveReverseYPropertyId;
        private readonly float _materialPhaseOffset;

        // Список дочерних элементов собирается один раз при создании.
        private readonly List<VisualElement> _surfaces = new List<VisualElement>();

        private Material _runtimeMaterial;
        /// <summary>
        /// Lets repeated AssignRuntimeMaterial calls skip the loop over surfaces;
        /// ClearRuntimeMaterialFromSubtree resets it.
        /// </summary>
        private bool _runtimeMaterialAssigned;
        /// <summary>
        /// Limits the missing-material warning to one log per instance.
        /// </summary>
        private bool _warnedMissingMaterial;
        private bool _isDisposed;

        public UiSubtreeDissolveMotion(VisualElement root, Material sourceMaterial)
        {
            _root = root ?? throw new ArgumentNullException(nameof(root));
            _sourceMaterial = sourceMaterial;
            _dissolveProgressPropertyId = Shader.PropertyToID(DissolveProgressProperty);
            _materialPhasePropertyId = Shader.PropertyToID(MaterialPhaseProperty);
            _cardScreenBottomPropertyId = Shader.PropertyToID(CardScreenBottomProperty);
            _cardScreenInvHeightPropertyId = Shader.PropertyToID(CardScreenInvHeightProperty);
            _dissolveReverseYPropertyId = Shader.PropertyToID(DissolveReverseYProperty);

            // Каждое представление получает отдельную фазу, а дочерние элементы внутри
            // одного представления используют одну общую копию материала.
            _materialPhaseOffset = NextMaterialPhaseOffset();
            // The snapshot includes the root itself. Children added later are not in _surfaces and
            // never receive the runtime material, although MarkSubtreeDirty still repaints them
            // because it walks the live tree.
            CollectSubtree(_root, _surfaces);
        }

        // _DissolveReverseY переключает направление полос dissolve по вертикали.
        private void SetDissolveReverseY(bool reverse)
        {
            // Does nothing when there is no copy or its shader lacks the property; every caller
            // passes false.
            if (_runtimeMaterial == null || !_runtimeMaterial.HasProperty(_dissolveReverseYPropertyId))
                return;
            _runtimeMaterial.SetFloat(_dissolveReverseYPropertyId, reverse ? 1f : 0f);
        }
        public void SetVisibleImmediate()
        {
            if (!CanUse())
                return;

            _root.style.opacity = 1f;
            // This also destroys the copy. The next animation clones a fresh one, and
            // ApplyMaterialPhase gives it the same per-instance offset.
            ExitDissolveMode();
        }

        public void SetHiddenImmediate()
        {
            if (!CanUse())
                return;

            // Opacity 0 hides the root even without a material. With a material the subtree also
            // gets the hidden progress, but opacity stays 0 until RevealAsync or HideAsync sets it
            // back to 1.
            _root.style.opacity = 0f;
            if (!EnsureRuntimeMaterial())
                return;

            AssignRuntimeMaterial();
            SetDissolveReverseY(false);
            ApplyDissolve(HiddenProgress);
        }

        /// <summary>
        /// Раскрывает закрытое runtime material-поддерево и завершает показ обычным белым состоянием.
        /// </summary>
        public async Task<bool> RevealAsync(float durationSeconds, Func<bool> isCancelled = null)
        {
            if (!CanUse())
                return false;

            // Fallback: fades root opacity from 0 to 1 over the same duration.
            if (!EnsureRuntimeMaterial())
                return await AnimateOpacityAsync(0f, 1f, durationSeconds, isCancelled);

            AssignRuntimeMaterial();
            SetDissolveReverseY(false);
            // Progress is set to the hidden value before opacity goes back to 1, so the first
            // frame at full opacity already renders the dissolved-away state.
            ApplyDissolve(HiddenProgress);
            _root.style.opacity = 1f;
            _root.MarkDirtyRepaint();
            var completed = await AnimateDissolveAsync(
                HiddenProgress,
                VisibleProgress,
                durationSeconds,
                isCancelled,
                useSmoothEasing: true);

            // The material is removed only on completion; after a cancel it stays assigned at the
            // last progress written.
            if (completed)
                SetVisibleImmediate();

            return completed;
        }

        /// <summary>
        /// Закрывает поддерево через тот же dissolve-материал.
        /// </summary>
        public async Task<bool> HideAsync(float durationSeconds, Func<bool> isCancelled = null)
        {
            if (!CanUse())
                return false;

            // Opacity is forced to 1 first, so both the dissolve and the fallback fade start from
            // a visible root, even after SetHiddenImmediate.
            _root.style.opacity = 1f;
            if (!EnsureRuntimeMaterial())
                return await AnimateOpacityAsync(1f, 0f, durationSeconds, isCancelled);

            AssignRuntimeMaterial();
            SetDissolveReverseY(false);
            var completed = await AnimateDissolveAsync(
                VisibleProgress,
                HiddenProgress,
                durationSeconds,
                isCancelled,
                useSmoothEasing: false);

            // Extra check because AnimateDissolveAsync returns true for a duration of 0 or less
            // without consulting the callback. On false the root stays at opacity 1 with the
            // material still assigned.
            if (!completed || IsCancelled(isCancelled))
                return false;

            // Once the dissolve has finished, opacity 0 keeps the root hidden after the material
            // is removed from the subtree.
            _root.style.opacity = 0f;
            ExitDissolveMode();
            return true;
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            // Styles are cleared before the copy is destroyed, so no surface is left pointing at a
            // destroyed material.
            ClearRuntimeMaterialFromSubtree();
            ReleaseRuntimeMaterial();
            _surfaces.Clear();
        }

        private async Task<bool> AnimateDissolveAsync(
            float fromProgress,
            float toProgress,
            float durationSeconds,
            Func<bool> isCancelled,
            bool useSmoothEasing)
        {
            // The start value is written before the duration check, so a zero duration still
            // writes the start value and then the end value, in that order.
            ApplyDissolve(fromProgress);
            if (durationSeconds <= 0f)
            {
                ApplyDissolve(toProgress);
                return true;
            }

            // Unscaled time keeps the animation's length independent of Time.timeScale.
            var startedAt = Time.unscaledTime;
            while (true)
            {
                if (IsCancelled(isCancelled))
                    return false;

                // Example: duration 0.5 s and 0.25 s elapsed gives normalized 0.5 and smoothed
                // 0.5. Revealing then writes Lerp(1.15, −0.05, 0.5) = 0.55.
                var normalized = Mathf.Clamp01((Time.unscaledTime - startedAt) / durationSeconds);
                var eased = useSmoothEasing ? Smooth01(normalized) : normalized;
                ApplyDissolve(Mathf.Lerp(fromProgress, toProgress, eased));

                // The exit comes after the write, so the step where normalized reaches 1 still
                // applies the eased end value.
                if (normalized >= 1f)
                    break;

                // Hands control back between steps; each resume re-reads Time.unscaledTime, so the
                // progress depends on elapsed time, not on the number of steps.
                await Task.Yield();
            }

            ApplyDissolve(toProgress);
            // The end value is written even when this returns false because of a cancel.
            return !IsCancelled(isCancelled);
        }

        private async Task<bool> AnimateOpacityAsync(
            float fromOpacity,
            float toOpacity,
            float durationSeconds,
            Func<bool> isCancelled)
        {
            // Fallback path: it never touches materials, always uses smoothstep easing, and
            // returns true at the end without a final cancellation check.
            _root.style.opacity = fromOpacity;
            if (durationSeconds <= 0f)
            {
                _root.style.opacity = toOpacity;
                return true;
            }

            var startedAt = Time.unscaledTime;
            while (true)
            {
                if (IsCancelled(isCancelled))
                    return false;

                var normalized = Mathf.Clamp01((Time.unscaledTime - startedAt) / durationSeconds);
                _root.style.opacity = Mathf.Lerp(fromOpacity, toOpacity, Smooth01(normalized));
                if (normalized >= 1f)
                    break;

                await Task.Yield();
            }

            _root.style.opacity = toOpacity;
            return true;
        }

        private bool EnsureRuntimeMaterial()
        {
            if (_runtimeMaterial != null)
                return true;

            // The failure is not cached, so every call re-checks the source and falls back to
            // opacity.
            if (_sourceMaterial == null)
            {
                WarnMissingMaterialOnce();
                return false;
            }

            _runtimeMaterial = new Material(_sourceMaterial)
            {
                name = _sourceMaterial.name + " (Runtime " + _root.name + ")"
            };
            // The phase is written once per copy; later progress writes never change it.
            ApplyMaterialPhase();
            return true;
        }

        private void ApplyMaterialPhase()
        {
            if (_runtimeMaterial == null || !_runtimeMaterial.HasProperty(_materialPhasePropertyId))
                return;

            // Phase = source phase + instance offset, wrapped into [0, 20): a source phase of 15
            // with offset 7.137 gives 22.137, which wraps to 2.137.
            var sourcePhase = _sourceMaterial != null && _sourceMaterial.HasProperty(_materialPhasePropertyId)
                ? _sourceMaterial.GetFloat(_materialPhasePropertyId)
                : 0f;
            _runtimeMaterial.SetFloat(
                _materialPhasePropertyId,
                Mathf.Repeat(sourcePhase + _materialPhaseOffset, MaterialPhaseRange));
        }

        /// <summary>
        /// Назначает один runtime MaterialDefinition всему поддереву, чтобы все поверхности
        /// имели одинаковый _MaterialPhase; _DissolveProgress обновляется каждый кадр без изменения фазы.
        /// </summary>
        private void AssignRuntimeMaterial()
        {
            if (_runtimeMaterialAssigned || _runtimeMaterial == null)
                return;

            // One StyleMaterialDefinition wraps the single copy, and every surface shares it.
            var runtimeMaterialStyle = new StyleMaterialDefinition(
                MaterialDefinition.FromMaterial(_runtimeMaterial));
            for (var i = 0; i < _surfaces.Count; i++)
            {
                var surface = _surfaces[i];
                if (surface == null)
                    continue;
                surface.style.unityMaterial = runtimeMaterialStyle;
                surface.MarkDirtyRepaint();
            }
            _runtimeMaterialAssigned = true;
        }

        private void ApplyDissolve(float progress)
        {
            if (_runtimeMaterial == null)
                return;

            // Bounds are recomputed on every progress write, so the shader follows the root if it
            // moves or resizes during the animation.
            ApplyCardScreenBounds();
            _runtimeMaterial.SetFloat(_dissolveProgressPropertyId, progress);
            // Walks the live tree under the root rather than the _surfaces snapshot.
            MarkSubtreeDirty(_root);
        }

        /// <summary>
        /// Передает bounds root-элемента в shader в координатах, нормализованных 0..1 по экрану:
        /// _CardScreenBottom — Y дна карты, _CardScreenInvHeight = 1 / высота карты.
        /// </summary>
        private void ApplyCardScreenBounds()
        {
            if (_runtimeMaterial == null)
                return;
            // When bounds cannot be resolved, the copy keeps whatever bounds values it already
            // had.
            if (!TryResolveNormalizedCardBounds(out var normalizedBottom, out var normalizedHeight))
                return;

            if (_runtimeMaterial.HasProperty(_cardScreenBottomPropertyId))
                _runtimeMaterial.SetFloat(_cardScreenBottomPropertyId, normalizedBottom);
            if (_runtimeMaterial.HasProperty(_cardScreenInvHeightPropertyId))
                _runtimeMaterial.SetFloat(_cardScreenInvHeightPropertyId, 1f / normalizedHeight);
        }

        // Если root не прикреплен к panel, bounds не передаются.
        private bool TryResolveNormalizedCardBounds(out float normalizedBottom, out float normalizedHeight)
        {
            normalizedBottom = 0f;
            normalizedHeight = 0f;
            if (_root.panel == null)
                return false;

            var panelRoot = _root.panel.visualTree;
            if (panelRoot == null)
                return false;

            var screen = panelRoot.worldBound;
            var card = _root.worldBound;
            // A zero-height panel or card is rejected before any division by height.
            if (screen.height <= Mathf.Epsilon || card.height <= Mathf.Epsilon)
                return false;

            // worldBound отсчитывает Y сверху, а shader ожидает Y от низа экрана.
            var bottomFromTop = card.yMax - screen.yMin;
            // Example: a panel of height 1000 at yMin 0 and a card with yMax 800 and height 200
            // give bottomFromTop 800, normalizedBottom 0.2, normalizedHeight 0.2 and an inverse
            // height of 5.
            normalizedBottom = 1f - bottomFromTop / screen.height;
            normalizedHeight = card.height / screen.height;
            normalizedHeight = Mathf.Max(normalizedHeight, MinCardScreenHeight);
            return true;
        }

        private void ExitDissolveMode()
        {
            ClearRuntimeMaterialFromSubtree();
            ReleaseRuntimeMaterial();
        }

        private void ClearRuntimeMaterialFromSubtree()
        {
            // The flag is reset first, so the next AssignRuntimeMaterial assigns the material to
            // every surface again.
            _runtimeMaterialAssigned = false;
            for (var i = 0; i < _surfaces.Count; i++)
            {
                var surface = _surfaces[i];
                if (surface == null)
                    continue;
                // StyleKeyword.Null removes the inline value, so any stylesheet material applies
                // again.
                surface.style.unityMaterial = new StyleMaterialDefinition(StyleKeyword.Null);
                surface.MarkDirtyRepaint();
            }
        }

        private void ReleaseRuntimeMaterial()
        {
            if (_runtimeMaterial == null)
                return;

            UnityEngine.Object.Destroy(_runtimeMaterial);
            _runtimeMaterial = null;
        }

        private bool CanUse()
        {
            return !_isDisposed && _root != null;
        }

        private bool IsCancelled(Func<bool> isCancelled)
        {
            // Dispose counts as cancellation, so running animations stop at their next check.
            return _isDisposed || (isCancelled != null && isCancelled());
        }

        private void WarnMissingMaterialOnce()
        {
            if (_warnedMissingMaterial)
                return;
            _warnedMissingMaterial = true;
            Debug.LogWarning(
                "[UiSubtreeDissolveMotion] Для '" + _root.name + "' отсутствует dissolve material. Используется opacity fallback.");
        }

        private static void CollectSubtree(VisualElement element, ICollection<VisualElement> result)
        {
            if (element == null)
                return;
            // Pre-order traversal: the root comes first, then each child's subtree in order.
            result.Add(element);
            foreach (var child in element.Children())
                CollectSubtree(child, result);
        }

        private static void MarkSubtreeDirty(VisualElement element)
        {
            if (element == null)
                return;
            element.MarkDirtyRepaint();
            foreach (var child in element.Children())
                MarkSubtreeDirty(child);
        }

        /// <summary>
        /// Выдает каждому новому представлению свой сдвиг фазы материала в диапазоне [0, 20).
        /// </summary>
        private static float NextMaterialPhaseOffset()
        {
            // The seed is post-incremented and has 1 added, so the first instance gets 7.137
            // rather than 0.
            return Mathf.Repeat((_nextMaterialPhaseSeed++ + 1) * MaterialPhaseStride, MaterialPhaseRange);
        }

        // 3 * t^2 - 2 * t^3 — кубическое сглаживание.
        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            // Example: 0.25 gives 0.0625 × 2.5 = 0.15625; 0 and 1 map to themselves.
            return value * value * (3f - 2f * value);
        }
    }
}
