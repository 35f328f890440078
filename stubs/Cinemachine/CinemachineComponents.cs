// Stand-in for the Cinemachine camera components: the pipeline component base, the position composer
// (Body stage), the 2D confiner, and the impulse source and listener. Framing, confining and shaking
// move nothing here: the stand-in draws nothing, so they keep only the settings the callers read.
using UnityEngine;

namespace Unity.Cinemachine
{
    public abstract class CinemachineComponentBase : MonoBehaviour
    {
        public abstract CinemachineCore.Stage Stage { get; }
    }

    public class CinemachinePositionComposer : CinemachineComponentBase
    {
        public override CinemachineCore.Stage Stage => CinemachineCore.Stage.Body;
    }

    public class CinemachineConfiner2D : MonoBehaviour
    {
        public Collider2D BoundingShape2D;

        public void InvalidateLensCache()
        {
        }
    }

    public class CinemachineImpulseSource : MonoBehaviour
    {
        public void GenerateImpulseWithVelocity(Vector3 velocity)
        {
        }
    }

    public class CinemachineImpulseListener : MonoBehaviour
    {
    }
}
