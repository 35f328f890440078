/*
 * Owns one copy of a blood resonance material for a single UI Toolkit element and pushes blood and
 * impulse values into it. The copy is created lazily on the first Apply. Before copying, it checks
 * that the source material exposes all five properties, and it assigns the copy to the element's
 * inline unityMaterial style. Later Apply calls write the three per-frame floats only when one
 * changes by more than 0.0001. Dispose detaches the material and destroys the copy.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Raid.UI.Hud
{
    /// <summary>
    /// Per-target runtime material instance.
    /// </summary>
    internal sealed class UiBloodResonanceMaterial : IDisposable
    {
        private const float ComparisonEpsilon = 0.0001f;
        private static readonly int Blood01Id = Shader.PropertyToID("_Blood01");
        private static readonly int RoleStrengthId = Shader.PropertyToID("_RoleStrength");
        private static readonly int CircularShapeId = Shader.PropertyToID("_CircularShape");
        private static readonly int GainImpulseId = Shader.PropertyToID("_GainImpulse");
        private static readonly int SpendImpulseId = Shader.PropertyToID("_SpendImpulse");

        private readonly VisualElement _target;
        private readonly Material _sourceMaterial;
        /// <summary>
        /// Fixed per instance and written only once, when the copy is created.
        /// </summary>
        private readonly float _roleStrength;
        private readonly float _circularShape;
        private Material _runtimeMaterial;
        private float _blood01;
        private float _gainImpulse;
        private float _spendImpulse;
        private bool _hasValue;
        private bool _isDisposed;

        public UiBloodResonanceMaterial(
            VisualElement target,
            Material sourceMaterial,
            float roleStrength,
            bool circularShape)
        {
            _target = target ?? throw new ArgumentNullException(nameof(target));
            _sourceMaterial = sourceMaterial ?? throw new ArgumentNullException(nameof(sourceMaterial));
            if (float.IsNaN(roleStrength) || float.IsInfinity(roleStrength) || roleStrength < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(roleStrength));
            }

            _roleStrength = roleStrength;
            // Stored as 1 or 0 because the shader receives it as a float property.
            _circularShape = circularShape ? 1f : 0f;
        }

        public void Apply(float blood01, float gainImpulse, float spendImpulse)
        {
            EnsureNotDisposed();
            EnsureNormalized(blood01, nameof(blood01));
            EnsureNormalized(gainImpulse, nameof(gainImpulse));
            EnsureNormalized(spendImpulse, nameof(spendImpulse));

            // On the very first call _hasValue is false, so the material is created even when all
            // three values are 0.
            if (_hasValue &&
                ApproximatelyEqual(_blood01, blood01) &&
                ApproximatelyEqual(_gainImpulse, gainImpulse) &&
                ApproximatelyEqual(_spendImpulse, spendImpulse))
            {
                return;
            }

            // EnsureMaterial runs before the cached values are updated, so if a property check
            // throws, nothing is cached and the next Apply retries.
            EnsureMaterial();
            _blood01 = blood01;
            _gainImpulse = gainImpulse;
            _spendImpulse = spendImpulse;
            _hasValue = true;
            _runtimeMaterial.SetFloat(Blood01Id, blood01);
            _runtimeMaterial.SetFloat(GainImpulseId, gainImpulse);
            _runtimeMaterial.SetFloat(SpendImpulseId, spendImpulse);
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            // Clearing the inline material with StyleKeyword.Null lets the element fall back to
            // its style sheet rules; this runs even when no copy was ever created.
            _target.style.unityMaterial = new StyleMaterialDefinition(StyleKeyword.Null);
            if (_runtimeMaterial == null)
            {
                return;
            }

            // Materials created with new Material are not garbage collected and must be destroyed
            // explicitly.
            UnityEngine.Object.Destroy(_runtimeMaterial);
            _runtimeMaterial = null;
        }

        private void EnsureMaterial()
        {
            if (_runtimeMaterial != null)
            {
                return;
            }

            // Checked on the source before copying, so a shader missing any property fails with
            // InvalidOperationException on the first Apply rather than in the constructor.
            ValidateProperty(Blood01Id, "_Blood01");
            ValidateProperty(RoleStrengthId, "_RoleStrength");
            ValidateProperty(CircularShapeId, "_CircularShape");
            ValidateProperty(GainImpulseId, "_GainImpulse");
            ValidateProperty(SpendImpulseId, "_SpendImpulse");

            // The suffix distinguishes the runtime copy from the source asset by name.
            _runtimeMaterial = new Material(_sourceMaterial)
            {
                name = _sourceMaterial.name + " (Blood Resonance)"
            };
            _runtimeMaterial.SetFloat(RoleStrengthId, _roleStrength);
            _runtimeMaterial.SetFloat(CircularShapeId, _circularShape);
            _target.style.unityMaterial = new StyleMaterialDefinition(
                MaterialDefinition.FromMaterial(_runtimeMaterial));
        }

        private void ValidateProperty(int propertyId, string propertyName)
        {
            if (_sourceMaterial.HasProperty(propertyId))
            {
                return;
            }

            throw new InvalidOperationException(
                "Blood resonance material не содержит '" + propertyName + "'.");
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                // Any Apply after Dispose throws, whereas repeated Dispose calls return quietly.
                throw new ObjectDisposedException(nameof(UiBloodResonanceMaterial));
            }
        }

        private static bool ApproximatelyEqual(float left, float right) =>
            Mathf.Abs(left - right) <= ComparisonEpsilon;

        private static void EnsureNormalized(float value, string parameterName)
        {
            if (!IsNormalizedFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }

        private static bool IsNormalizedFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value <= 1f;
    }
}
