/*
 * Keeps a per-element copy of the element's UI material and writes one normalized float into it,
 * skipping writes that differ from the last one by no more than a small tolerance. The first write
 * clones the source material found on the element, checks that it exposes _Remaining01, and sets
 * the copy as the element's inline material. Dispose clears the inline material and destroys the
 * copy, and any Apply after that throws.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Raid.UI.Motion
{
    /// <summary>
    /// Владеет runtime-копией UI material для радиального заполнения.
    ///
    /// Не изменяет shared asset и использует одно shader property `_Remaining01`.
    /// </summary>
    internal sealed class UiRadialFillMaterial : IDisposable
    {
        /// <summary>
        /// Tolerance for skipping repeated values: with 0.5 stored, Apply(0.50005) differs by
        /// 0.00005 and returns without touching the material.
        /// </summary>
        private const float ComparisonEpsilon = 0.0001f;
        private static readonly int Remaining01Id = Shader.PropertyToID("_Remaining01");

        private readonly VisualElement _target;

        private Material _runtimeMaterial;
        private float _remaining01;
        private bool _hasValue;
        private bool _isDisposed;

        public UiRadialFillMaterial(VisualElement target)
        {
            _target = target ?? throw new ArgumentNullException(nameof(target));
        }

        public void Apply(float remaining01)
        {
            EnsureNotDisposed();
            if (!IsNormalizedFinite(remaining01))
                throw new ArgumentOutOfRangeException(
                    nameof(remaining01),
                    remaining01,
                    "Оставшаяся длительность должна быть конечным значением от 0 до 1.");

            // _hasValue forces the first call to write, even when the value equals the default 0
            // held in _remaining01.
            if (_hasValue && Mathf.Abs(_remaining01 - remaining01) <= ComparisonEpsilon)
                return;

            // The material is created before the value is stored, so if EnsureMaterial throws,
            // _hasValue stays false and the next call tries again.
            EnsureMaterial();
            _remaining01 = remaining01;
            _hasValue = true;
            _runtimeMaterial.SetFloat(Remaining01Id, remaining01);
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            // The clear runs even when no copy was ever made, so Dispose always resets the
            // target's inline material.
            _target.style.unityMaterial = new StyleMaterialDefinition(StyleKeyword.Null);
            if (_runtimeMaterial == null)
                return;

            UnityEngine.Object.Destroy(_runtimeMaterial);
            _runtimeMaterial = null;
        }

        private void EnsureMaterial()
        {
            if (_runtimeMaterial != null)
                return;

            var sourceMaterial = ResolveSourceMaterial();
            // The property is checked on the source before cloning, so no copy is made for a
            // shader that lacks it.
            if (!sourceMaterial.HasProperty(Remaining01Id))
                throw new InvalidOperationException(
                    "Материал радиального заполнения не содержит shader property '_Remaining01'.");

            _runtimeMaterial = new Material(sourceMaterial)
            {
                name = sourceMaterial.name + " (Effect Radial Fill)"
            };
            _target.style.unityMaterial = new StyleMaterialDefinition(
                MaterialDefinition.FromMaterial(_runtimeMaterial));
        }

        private Material ResolveSourceMaterial()
        {
            var inline = _target.style.unityMaterial;
            // The inline style is checked before the resolved style; a source is skipped when it
            // is empty or holds no Material.
            if (!inline.value.IsEmpty() && inline.value.material != null)
                return inline.value.material;

            var resolved = _target.resolvedStyle.unityMaterial;
            if (!resolved.IsEmpty() && resolved.material != null)
                return resolved.material;

            throw new InvalidOperationException(
                "UI-изображение эффекта не содержит назначенный Unity Material.");
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(UiRadialFillMaterial));
        }

        private static bool IsNormalizedFinite(float value)
        {
            // NaN and both infinities fail; 0 and 1 are accepted.
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value <= 1f;
        }
    }
}
