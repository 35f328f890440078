// Stand-in for UnityEngine.Camera: the component that renders a scene (nothing is drawn here).
// Minimal placeholder for the Cinemachine stand-in; the physics/camera stand-in replaces it.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
    }
}
