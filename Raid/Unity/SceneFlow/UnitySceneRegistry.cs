/*
 * Keeps a list pairing live Unity Scene values with SceneHandle values. Each handle is built from
 * the catalog's SceneId for the scene's path plus an instance number unique within this registry.
 * UnitySceneBackend registers scenes after loading or when reading the active scene, resolves
 * handles before activating or unloading, and forgets them after unloading. Two open instances of
 * one path therefore get distinct handles, and stale records are dropped when a lookup finds their
 * scene no longer valid or loaded.
 */
using System;
using System.Collections.Generic;
using Raid.Application.SceneFlow;
using UnityEngine.SceneManagement;

namespace Raid.Unity.SceneFlow
{
    /// <summary>
    /// Sole issuer/resolver boundary for live Unity scene handles. A Unity Scene
    /// object is never a handle.
    /// 
    /// Сцены адресуются стабильными SceneId, которые определяются по scene path
    /// через каталог сцен; сам путь не становится identity handle.
    /// </summary>
    public sealed class UnitySceneRegistry
    {
        private readonly struct SceneRecord
        {
            public SceneRecord(
                SceneHandle handle,
                Scene scene)
            {
                Handle = handle;
                Scene = scene;
            }

            public SceneHandle Handle { get; }
            public Scene Scene { get; }
        }

        private readonly SceneCatalogSO _sceneCatalog;
        private readonly List<SceneRecord> _records =
            new List<SceneRecord>();
        /// <summary>
        /// Starts at zero and is incremented before use, so the first handle gets instance 1 and
        /// zero is never issued.
        /// </summary>
        private long _lastInstanceId = 0L;

        public UnitySceneRegistry(SceneCatalogSO sceneCatalog)
        {
            _sceneCatalog = sceneCatalog ??
                throw new ArgumentNullException(nameof(sceneCatalog));
        }

        /// <summary>
        /// Each Scene gets one handle. For example, registering the same loaded scene twice returns
        /// the handle from the first call and uses no new instance number. Invalid, unloaded or
        /// pathless scenes throw ArgumentException before any lookup.
        /// </summary>
        public SceneHandle GetOrRegister(Scene scene)
        {
            ValidateScene(scene);

            for (int index = 0; index < _records.Count; index++)
            {
                SceneRecord record = _records[index];
                if (record.Scene == scene)
                    return record.Handle;
            }

            // The catalog is queried only for scenes not yet recorded.
            SceneId sceneId =
                _sceneCatalog.GetRequiredSceneId(scene.path);
            SceneHandle handle =
                new SceneHandle(
                    sceneId,
                    GetNextInstanceId());
            _records.Add(new SceneRecord(handle, scene));
            return handle;
        }

        public bool TryGetScene(
            SceneHandle handle,
            out Scene scene)
        {
            scene = default;
            if (!handle.IsInitialized)
                return false;

            for (int index = 0; index < _records.Count; index++)
            {
                SceneRecord record = _records[index];
                if (record.Handle != handle)
                    continue;

                // This is a stale entry: the scene became invalid or unloaded without Forget, so
                // the record is removed and the handle stops resolving.
                if (!record.Scene.IsValid() || !record.Scene.isLoaded)
                {
                    _records.RemoveAt(index);
                    return false;
                }

                scene = record.Scene;
                return true;
            }

            return false;
        }

        public void Forget(SceneHandle handle)
        {
            if (!handle.IsInitialized)
                return;

            // Removes at most one record; an unknown handle is ignored.
            for (int index = _records.Count - 1; index >= 0; index--)
            {
                if (_records[index].Handle != handle)
                    continue;

                _records.RemoveAt(index);
                return;
            }
        }

        private long GetNextInstanceId()
        {
            // Throws instead of wrapping around, so instance numbers never repeat within one
            // registry.
            if (_lastInstanceId == long.MaxValue)
            {
                throw new InvalidOperationException(
                    "Исчерпан диапазон идентификаторов экземпляров сцен.");
            }

            _lastInstanceId++;
            return _lastInstanceId;
        }

        private static void ValidateScene(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded)
            {
                throw new ArgumentException(
                    "Unity-сцена должна быть загружена и валидна.",
                    nameof(scene));
            }

            if (string.IsNullOrWhiteSpace(scene.path))
            {
                throw new ArgumentException(
                    "Unity-сцена должна иметь сохранённый asset path.",
                    nameof(scene));
            }
        }
    }
}
