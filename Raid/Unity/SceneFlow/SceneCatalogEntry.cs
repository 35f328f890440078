using System;
using Raid.Application.SceneFlow;
using UnityEngine;

namespace Raid.Unity.SceneFlow
{
    /// <summary>
    /// Serialized row of the scene catalog: the canonical scene id, the Unity scene path and the
    /// scene's kind.
    /// </summary>
    [Serializable]
    public sealed class SceneCatalogEntry
    {
        [SerializeField] private string _sceneId = string.Empty;
        [SerializeField] private string _scenePath = string.Empty;
        [SerializeField] private SceneKind _kind;

        public string SceneIdValue => _sceneId ?? string.Empty;

        /// <summary>
        /// Valid only for an entry that passed SceneCatalogSO.ValidateConfiguration.
        /// </summary>
        public SceneId SceneId => new SceneId(SceneIdValue);

        public string ScenePath => _scenePath ?? string.Empty;

        public SceneKind Kind => _kind;
    }
}
