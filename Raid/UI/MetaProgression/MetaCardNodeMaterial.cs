/*
 * Drives a per-node shader on one UI Toolkit element. The shared source material is checked once
 * for the five required properties, then cloned into a private runtime material the first time
 * Apply runs, so one node's values never change another node's. A flow offset set before that
 * clone exists is stored and written into it when it is created. RestoreBinding re-attaches the
 * existing clone to the element's inline style. Dispose clears that style and destroys the clone,
 * after which SetFlowOffset and Apply throw.
 */
namespace Raid.UI.MetaProgression
{
    using System;
    using UnityEngine;
    using UnityEngine.UIElements;

    internal sealed class MetaCardNodeMaterial : IDisposable
    {
        /// <summary>
        /// Property ids are resolved once per type, so each SetFloat and SetVector call passes an
        /// int instead of a string.
        /// </summary>
        private static readonly int LockedId = Shader.PropertyToID("_Locked01");
        private static readonly int UnlockProgressId = Shader.PropertyToID("_UnlockProgress");
        private static readonly int ActiveId = Shader.PropertyToID("_Active01");
        private static readonly int UnlockFlashId = Shader.PropertyToID("_UnlockFlash");
        private static readonly int FlowOffsetId = Shader.PropertyToID("_FlowOffset");

        private readonly VisualElement _target;
        private readonly Material _sourceMaterial;
        private Material _runtimeMaterial;
        private Vector2 _flowOffset;
        /// <summary>
        /// Separates "never set" from a zero offset, so a new clone receives an offset only when a
        /// caller actually provided one.
        /// </summary>
        private bool _hasFlowOffset;
        private bool _isDisposed;

        public MetaCardNodeMaterial(VisualElement target, Material sourceMaterial)
        {
            _target = target ?? throw new ArgumentNullException(nameof(target));
            // A null material is allowed. The node then renders without the shader effect, because
            // Apply returns early.
            _sourceMaterial = sourceMaterial;

            if (_sourceMaterial != null)
            {
                ValidateMaterial(_sourceMaterial);
            }
        }

        public void SetFlowOffset(Vector2 flowOffset)
        {
            EnsureNotDisposed();
            _flowOffset = flowOffset;
            _hasFlowOffset = true;

            // Before the first Apply there is no clone yet, so the stored value is written later
            // by EnsureRuntimeMaterial.
            if (_runtimeMaterial == null)
            {
                return;
            }

            ApplyFlowOffset();
            _target.MarkDirtyRepaint();
        }

        public void Apply(
            bool isLocked,
            float unlockProgress,
            bool isActive,
            float unlockFlash)
        {
            EnsureNotDisposed();

            if (_sourceMaterial == null)
            {
                return;
            }

            EnsureRuntimeMaterial();
            // The clone is assigned to the element's style on every call, not only when it is
            // first created.
            EnsureAssigned();

            _runtimeMaterial.SetFloat(LockedId, isLocked ? 1f : 0f);
            // Progress and flash are clamped to 0..1; for example, 1.3 is sent as 1 and -0.2 as 0.
            // The two flags are sent as 1 or 0.
            _runtimeMaterial.SetFloat(
                UnlockProgressId,
                Mathf.Clamp01(unlockProgress));
            _runtimeMaterial.SetFloat(ActiveId, isActive ? 1f : 0f);
            _runtimeMaterial.SetFloat(
                UnlockFlashId,
                Mathf.Clamp01(unlockFlash));
            _target.MarkDirtyRepaint();
        }

        public void RestoreBinding()
        {
            // Does nothing before the first Apply, when no clone exists yet, and nothing after
            // disposal.
            if (_isDisposed || _runtimeMaterial == null)
            {
                return;
            }

            EnsureAssigned();
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            // Clears the inline material even when no clone was ever made, so the element falls
            // back to its stylesheet value.
            _target.style.unityMaterial = new StyleMaterialDefinition(StyleKeyword.Null);

            if (_runtimeMaterial == null)
            {
                return;
            }

            // Only the per-node clone is destroyed; the shared source material is left untouched.
            UnityEngine.Object.Destroy(_runtimeMaterial);
            _runtimeMaterial = null;
        }

        private void EnsureRuntimeMaterial()
        {
            if (_runtimeMaterial != null)
            {
                return;
            }

            // The clone's name joins the source and element names. A source named "Card" on an
            // element "meta-card-node-icon" gives "Card (meta-card-node-icon)".
            _runtimeMaterial = new Material(_sourceMaterial)
            {
                name = $"{_sourceMaterial.name} ({_target.name})"
            };

            if (_hasFlowOffset)
            {
                ApplyFlowOffset();
            }
        }

        private void ApplyFlowOffset()
        {
            _runtimeMaterial.SetVector(
                FlowOffsetId,
                new Vector4(_flowOffset.x, _flowOffset.y, 0f, 0f));
        }

        private void EnsureAssigned()
        {
            StyleMaterialDefinition definition = new(
                MaterialDefinition.FromMaterial(_runtimeMaterial));
            _target.style.unityMaterial = definition;
        }

        private static void ValidateMaterial(Material material)
        {
            // Throws if any one of the five properties is missing, so a wrong material fails at
            // construction instead of silently ignoring later writes.
            if (!material.HasProperty(LockedId) ||
                !material.HasProperty(UnlockProgressId) ||
                !material.HasProperty(ActiveId) ||
                !material.HasProperty(UnlockFlashId) ||
                !material.HasProperty(FlowOffsetId))
            {
                throw new InvalidOperationException(
                    "Meta Card Node material не содержит обязательные shader properties.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(MetaCardNodeMaterial));
            }
        }
    }
}
