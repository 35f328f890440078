// Stand-in for UnityEngine.MonoBehaviour: a script component. The engine messages (Awake, OnEnable,
// Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy) are found by name, as the engine does,
// and sent by EngineWorld and the frame loop in UnityEngine.StandIn.Engine.
namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken { get; set; }

        internal bool Enabled { get; set; }

        internal bool Started { get; set; }
    }
}
