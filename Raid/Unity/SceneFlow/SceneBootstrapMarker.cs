using UnityEngine;

namespace Raid.Unity.SceneFlow
{
    /// <summary>
    /// Scene-local marker for verifying and falsifying bootstrap injection.
    /// The marker is intentionally not a dependency source.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SceneBootstrapMarker : MonoBehaviour
    {
        /// <summary>
        /// Read by other code through SimulateFailure; this component only stores the flag.
        /// </summary>
        [SerializeField] private bool _simulateFailure;

        public bool SimulateFailure => _simulateFailure;
    }
}
