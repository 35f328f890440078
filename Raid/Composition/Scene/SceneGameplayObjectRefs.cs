/*
 * Holds the serialized list of scene gameplay objects and checks it before use. The expected scene
 * must be valid and the array assigned. Every entry must be non-null, listed once and valid for
 * that scene. An entry that owns a sound emitter must hold its own emitter, which also validates
 * against the scene and the owner's transform.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Unity.Audio;
using Raid.Gameplay.Unity.SceneObjects;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Composition.Scene
{
    [Serializable]
    public sealed class SceneGameplayObjectRefs
    {
        [SerializeField]
        private SceneGameplayObject2D[] _objects = Array.Empty<SceneGameplayObject2D>();

        /// <summary>
        /// Never returns null: an unassigned array reads as empty, so a coordinator built from it
        /// sees zero objects. ValidateConfiguration is the place that rejects a null array.
        /// </summary>
        public IReadOnlyList<SceneGameplayObject2D> Objects => _objects ?? Array.Empty<SceneGameplayObject2D>();

        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
            {
                throw new System.ArgumentException("Ожидаемая Unity-сцена должна быть валидной.", nameof(expectedScene));
            }

            if (_objects == null)
            {
                throw new System.InvalidOperationException("Массив scene gameplay objects не назначен.");
            }

            // These sets compare by reference. They catch an object listed twice and an emitter
            // shared by two objects; the coordinator repeats only the emitter check.
            HashSet<SceneGameplayObject2D> uniqueObjects = new HashSet<SceneGameplayObject2D>();
            HashSet<EntitySoundEmitter> uniqueSoundEmitters = new HashSet<EntitySoundEmitter>();

            for (int index = 0; index < _objects.Length; index++)
            {
                SceneGameplayObject2D sceneObject = _objects[index];
                if (sceneObject == null)
                {
                    throw new System.InvalidOperationException($"Scene gameplay object с индексом {index} не назначен.");
                }

                if (!uniqueObjects.Add(sceneObject))
                {
                    throw new System.InvalidOperationException($"Scene gameplay object '{sceneObject.name}' указан повторно.");
                }

                // Each entry is checked in turn, so the first bad entry throws and the entries
                // after it are not checked.
                sceneObject.ValidateConfiguration(expectedScene);

                if (sceneObject is ISceneSoundEmitterOwner soundOwner)
                {
                    EntitySoundEmitter emitter = soundOwner.SoundEmitter;
                    if (emitter == null)
                    {
                        throw new System.InvalidOperationException($"Scene gameplay object '{sceneObject.name}' реализует ISceneSoundEmitterOwner, но не содержит sound emitter.");
                    }

                    if (!uniqueSoundEmitters.Add(emitter))
                    {
                        throw new System.InvalidOperationException($"EntitySoundEmitter объекта '{sceneObject.name}' уже используется другим scene gameplay object.");
                    }

                    emitter.ValidateConfiguration(expectedScene, sceneObject.transform);
                }
            }
        }
    }
}
