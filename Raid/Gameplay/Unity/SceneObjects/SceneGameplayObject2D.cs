/*
 * Base for components placed in a scene that must be checked against a given scene before use.
 * ValidateConfiguration requires a valid scene and that the object belongs to it. It also requires
 * the component to be enabled and its GameObject active in the hierarchy. Only then does it call
 * the overridable hook, so subclasses add checks knowing these hold.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Gameplay.Unity.SceneObjects
{
    [DisallowMultipleComponent]
    public abstract class SceneGameplayObject2D : MonoBehaviour
    {
        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException(
                    "Ожидаемая Unity-сцена должна быть валидной.",
                    nameof(expectedScene));
            }

            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Scene gameplay object '"
                    + name
                    + "' должен принадлежать ожидаемой Unity-сцене.");
            }

            if (!enabled || !gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    "Scene gameplay object '"
                    + name
                    + "' должен быть включён и находиться в активной иерархии.");
            }

            ValidateSceneObjectConfiguration(expectedScene);
        }

        /// <summary>
        /// Empty by default. Subclasses override it to add their own checks, which run after the
        /// shared scene, enabled and active checks have passed.
        /// </summary>
        protected virtual void ValidateSceneObjectConfiguration(
            UnityEngine.SceneManagement.Scene expectedScene)
        {
        }
    }
}
