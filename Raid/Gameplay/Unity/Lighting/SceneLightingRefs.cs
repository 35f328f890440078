/*
 * Holds the scene's global Light2D and default lighting profile as serialized references and
 * checks them before SceneLightingService uses them. The checks run in order and throw on the
 * first failure: a valid expected scene, a global light that is present, in that scene, enabled,
 * active and of Global type, then a default profile that is present and passes its own validation.
 */
using System;
using Raid.Unity.Lighting;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Raid.Gameplay.Unity.Lighting
{
    [Serializable]
    public sealed class SceneLightingRefs
    {
        [SerializeField] private Light2D _globalLight;
        [SerializeField] private GlobalLightingProfileSO _defaultProfile;

        public Light2D GlobalLight => _globalLight;
        public GlobalLightingProfileSO DefaultProfile => _defaultProfile;

        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            // An invalid scene is the caller's error, so it raises ArgumentException rather than
            // the InvalidOperationException used for bad serialized data.
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException("Ожидаемая Unity-сцена должна быть валидной.", nameof(expectedScene));
            }

            if (_globalLight == null)
            {
                throw new InvalidOperationException("SceneLightingRefs не содержит Global Light 2D.");
            }

            if (_globalLight.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException("Global Light 2D должен принадлежать ожидаемой Unity-сцене.");
            }

            if (!_globalLight.enabled || !_globalLight.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException("Global Light 2D должен быть включён и находиться в активной иерархии.");
            }

            if (_globalLight.lightType != Light2D.LightType.Global)
            {
                throw new InvalidOperationException("Scene lighting refs должен ссылаться на Light2D типа Global.");
            }

            if (_defaultProfile == null)
            {
                throw new InvalidOperationException("SceneLightingRefs не содержит default lighting profile.");
            }

            _defaultProfile.ValidateConfiguration();
        }
    }
}
