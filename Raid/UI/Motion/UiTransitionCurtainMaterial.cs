/*
 * Manages a per-element copy of the curtain element's UI material and writes progress, mode and
 * aspect values into it. The constructor captures the loading sprite's texture and the aspect of
 * its rect. The first TrySetState clones the element's assigned material, fills in the texture and
 * aspect properties the shader declares, and sets the copy as the element's inline material. Each
 * TrySetState writes clamped progress, the mode and the element's current width-to-height ratio.
 * It returns false after Dispose, when no source material is found, or when the shader lacks
 * _Progress or _Mode. Dispose clears the inline material and destroys the copy.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Raid.UI.Motion
{
    /// <summary>
    /// Владелец runtime-копии material для занавеса экрана загрузки.
    /// При каждой установке состояния пересчитывает _TargetAspect по размеру элемента.
    /// </summary>
    internal sealed class UiTransitionCurtainMaterial : IDisposable
    {
        private static readonly int ProgressId = Shader.PropertyToID("_Progress");
        private static readonly int ModeId = Shader.PropertyToID("_Mode");
        private static readonly int LoadingTextureId = Shader.PropertyToID("_LoadingTexture");
        private static readonly int LoadingTextureAspectId = Shader.PropertyToID("_LoadingTextureAspect");
        private static readonly int TargetAspectId = Shader.PropertyToID("_TargetAspect");

        private readonly VisualElement _target;
        private readonly Texture2D _loadingTexture;
        private readonly float _loadingTextureAspect;

        private Material _runtimeMaterial;
        private bool _isDisposed;

        public UiTransitionCurtainMaterial(VisualElement target, Sprite loadingSprite)
        {
            _target = target ?? throw new ArgumentNullException(nameof(target));
            if (loadingSprite == null)
                throw new ArgumentNullException(nameof(loadingSprite));

            if (loadingSprite.texture == null)
                throw new ArgumentException(
                    "Loading sprite не содержит исходную Texture2D.",
                    nameof(loadingSprite));

            var spriteRect = loadingSprite.rect;
            if (spriteRect.width <= 0f || spriteRect.height <= 0f)
                throw new ArgumentException(
                    "Loading sprite имеет некорректный размер.",
                    nameof(loadingSprite));

            _loadingTexture = loadingSprite.texture;
            // The aspect comes from the sprite rect, not the whole texture: a 200×100 sprite
            // inside a larger atlas gives 2.
            _loadingTextureAspect = spriteRect.width / spriteRect.height;
        }

        public bool TrySetState(float progress, UiTransitionCurtainMode mode)
        {
            if (_isDisposed)
                return false;

            if (!EnsureRuntimeMaterial())
                return false;

            // Checked again here because EnsureRuntimeMaterial returns true at once whenever a
            // copy already exists.
            if (!HasCoreProperties())
                return false;

            _runtimeMaterial.SetFloat(
                ProgressId,
                Mathf.Clamp01(progress));
            // The shader receives the enum's underlying number as a float.
            _runtimeMaterial.SetFloat(ModeId, (float)mode);

            // Target aspect обновляется при каждой записи progress, так как размер элемента может меняться.
            if (_runtimeMaterial.HasProperty(TargetAspectId))
                _runtimeMaterial.SetFloat(TargetAspectId, ResolveTargetAspect());

            _target.MarkDirtyRepaint();
            return true;
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            _target.style.unityMaterial = new StyleMaterialDefinition(StyleKeyword.Null);
            _target.MarkDirtyRepaint();

            if (_runtimeMaterial != null)
            {
                // Outside play mode, Unity does not allow Object.Destroy, so DestroyImmediate is
                // used there.
                if (UnityEngine.Application.isPlaying)
                    UnityEngine.Object.Destroy(_runtimeMaterial);
                else
                    UnityEngine.Object.DestroyImmediate(_runtimeMaterial);
            }

            _runtimeMaterial = null;
        }

        private bool EnsureRuntimeMaterial()
        {
            if (_runtimeMaterial != null)
                return true;

            var sourceMaterial = TryGetSourceMaterial();
            if (sourceMaterial == null)
                return false;

            _runtimeMaterial = new Material(sourceMaterial)
            {
                name = sourceMaterial.name + " (Raid Runtime Curtain)"
            };

            // A copy without the core properties is kept but never assigned to the element. Later
            // calls then fail at the core-property check instead of cloning again.
            if (!HasCoreProperties())
                return false;

            if (_runtimeMaterial.HasProperty(LoadingTextureId))
                _runtimeMaterial.SetTexture(LoadingTextureId, _loadingTexture);

            if (_runtimeMaterial.HasProperty(LoadingTextureAspectId))
                _runtimeMaterial.SetFloat(LoadingTextureAspectId, _loadingTextureAspect);

            if (_runtimeMaterial.HasProperty(TargetAspectId))
                _runtimeMaterial.SetFloat(TargetAspectId, _loadingTextureAspect);

            _target.style.unityMaterial = new StyleMaterialDefinition(
                MaterialDefinition.FromMaterial(_runtimeMaterial));
            return true;
        }

        private bool HasCoreProperties()
        {
            return _runtimeMaterial != null
                && _runtimeMaterial.HasProperty(ProgressId)
                && _runtimeMaterial.HasProperty(ModeId);
        }

        /// <summary>
        /// Aspect вычисляется по размеру элемента занавеса; при некорректном размере
        /// используется aspect текстуры загрузки.
        /// </summary>
        private float ResolveTargetAspect()
        {
            var width = _target.resolvedStyle.width;
            var height = _target.resolvedStyle.height;
            // Before layout, resolvedStyle sizes can be NaN or 0. These fall back to the texture
            // aspect; a valid 1920×1080 element gives 1.778.
            if (width <= 0f || height <= 0f
                || float.IsNaN(width) || float.IsNaN(height)
                || float.IsInfinity(width) || float.IsInfinity(height))
            {
                return _loadingTextureAspect;
            }

            return width / height;
        }

        private Material TryGetSourceMaterial()
        {
            // The resolved style is read before the inline style. Once the copy is assigned,
            // EnsureRuntimeMaterial exits early and this is not called again.
            var resolved = _target.resolvedStyle.unityMaterial;
            if (!resolved.IsEmpty() && resolved.material != null)
                return resolved.material;

            var inline = _target.style.unityMaterial;
            if (inline.value != (Material)null
                && !inline.value.IsEmpty()
                && inline.value.material != null)
            {
                return inline.value.material;
            }

            return null;
        }

    }
}
