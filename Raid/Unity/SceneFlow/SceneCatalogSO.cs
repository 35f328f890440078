/*
 * Maps scene ids to Unity scene paths and kinds through a serialized array of entries; every
 * lookup scans the array linearly and returns the first match. ValidateConfiguration enforces the
 * catalog's rules in one pass and throws on the first rule that is broken. The lookups assume it
 * has run and do not repeat those checks. Lookups by id and by path both compare strings
 * ordinally, and Entries turns a null array into an empty one.
 */
using System;
using System.Collections.Generic;
using Raid.Application.SceneFlow;
using UnityEngine;

namespace Raid.Unity.SceneFlow
{
    /// <summary>
    /// Каталог Unity-сцен: связывает SceneId с путём сцены и её видом.
    /// Ровно одна сцена каталога имеет вид Application.
    /// </summary>
    [CreateAssetMenu(fileName = "SceneCatalog", menuName = "Raid/Scene Flow/Scene Catalog")]
    public sealed class SceneCatalogSO : ScriptableObject, ISceneCatalog
    {
        [SerializeField] private SceneCatalogEntry[] _entries = Array.Empty<SceneCatalogEntry>();

        /// <summary>
        /// Returns the first Application entry; validation guarantees there is exactly one, and a
        /// catalog with none throws here.
        /// </summary>
        public SceneId ApplicationSceneId
        {
            get
            {
                foreach (SceneCatalogEntry entry in Entries)
                {
                    if (entry != null && entry.Kind == SceneKind.Application)
                    {
                        return entry.SceneId;
                    }
                }

                throw new InvalidOperationException("SceneCatalogSO не содержит Application-сцену.");
            }
        }

        private SceneCatalogEntry[] Entries => _entries ?? Array.Empty<SceneCatalogEntry>();

        /// <summary>
        /// Each entry needs a canonical unique id, a unique non-empty path and a kind; exactly one
        /// entry is the Application scene.
        /// </summary>
        public void ValidateConfiguration()
        {
            // Ordinal sets make the duplicate checks case-sensitive, so ids or paths that differ
            // only in letter case are not treated as duplicates here.
            var sceneIds = new HashSet<string>(StringComparer.Ordinal);
            var scenePaths = new HashSet<string>(StringComparer.Ordinal);
            int applicationSceneCount = 0;
            for (int index = 0; index < Entries.Length; index++)
            {
                SceneCatalogEntry entry = Entries[index];
                if (entry == null)
                {
                    throw new InvalidOperationException($"SceneCatalogSO содержит пустую запись с индексом {index}.");
                }

                if (!SceneIdFormat.IsCanonical(entry.SceneIdValue))
                {
                    throw new InvalidOperationException(
                        $"SceneCatalogSO содержит неканонический SceneId '{entry.SceneIdValue}' с индексом {index}.");
                }

                if (string.IsNullOrWhiteSpace(entry.ScenePath))
                {
                    throw new InvalidOperationException($"Сцена '{entry.SceneIdValue}' не содержит путь.");
                }

                if (entry.Kind == SceneKind.None)
                {
                    throw new InvalidOperationException($"Сцена '{entry.SceneIdValue}' не содержит вид сцены.");
                }

                // Uniqueness is tested after the per-entry checks, so a malformed entry is
                // reported as malformed before it could be reported as a duplicate.
                if (!sceneIds.Add(entry.SceneIdValue))
                {
                    throw new InvalidOperationException($"Сцена '{entry.SceneIdValue}' зарегистрирована повторно.");
                }

                if (!scenePaths.Add(entry.ScenePath))
                {
                    throw new InvalidOperationException($"Путь сцены '{entry.ScenePath}' зарегистрирован повторно.");
                }

                if (entry.Kind == SceneKind.Application)
                {
                    applicationSceneCount++;
                }
            }

            // The count covers the whole array: an empty catalog gives 0 and two Application
            // entries give 2, and both fail.
            if (applicationSceneCount != 1)
            {
                throw new InvalidOperationException("SceneCatalogSO должен содержать ровно одну Application-сцену.");
            }
        }

        public bool Contains(SceneId sceneId)
        {
            return TryGet(sceneId, out _);
        }

        /// <summary>
        /// True only for a registered id whose entry has the Gameplay kind; an unknown id gives
        /// false, not an exception.
        /// </summary>
        public bool IsGameplayScene(SceneId sceneId)
        {
            return TryGet(sceneId, out SceneCatalogEntry entry) && entry.Kind == SceneKind.Gameplay;
        }

        public bool TryGet(SceneId sceneId, out SceneCatalogEntry entry)
        {
            foreach (SceneCatalogEntry candidate in Entries)
            {
                // An uninitialized SceneId matches no entry, so TryGet returns false for it
                // instead of comparing its value.
                if (sceneId.IsInitialized && candidate != null &&
                    string.Equals(candidate.SceneIdValue, sceneId.Value, StringComparison.Ordinal))
                {
                    entry = candidate;
                    return true;
                }
            }

            entry = null;
            return false;
        }

        public bool TryGetByScenePath(string scenePath, out SceneCatalogEntry entry)
        {
            foreach (SceneCatalogEntry candidate in Entries)
            {
                // Entry paths are never null, so a null scenePath finds nothing and
                // GetRequiredSceneId throws for it.
                if (candidate != null && string.Equals(candidate.ScenePath, scenePath, StringComparison.Ordinal))
                {
                    entry = candidate;
                    return true;
                }
            }

            entry = null;
            return false;
        }

        public SceneId GetRequiredSceneId(string scenePath)
        {
            // Unlike TryGetByScenePath, this treats an unregistered path as an error and reports
            // it with the path.
            if (TryGetByScenePath(scenePath, out SceneCatalogEntry entry))
            {
                return entry.SceneId;
            }

            throw new InvalidOperationException($"Сцена с путём '{scenePath}' не зарегистрирована в SceneCatalogSO.");
        }
    }
}
