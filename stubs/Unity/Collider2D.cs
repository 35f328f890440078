// Stand-in for UnityEngine.Collider2D: a 2D shape on a GameObject (no physics engine here).
// Minimal placeholder for the Cinemachine stand-in; the physics stand-in replaces it.
namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
}
