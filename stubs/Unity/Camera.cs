// Stand-in for UnityEngine.Camera: an orthographic 2D camera looking down +Z at the Screen, for the
// conversions between screen, viewport and world points (its rotation is ignored; nothing renders).
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        [SerializeField] private float _orthographicSize = 5f;
        [SerializeField] private float _nearClipPlane = 0.3f;

        public float nearClipPlane => _nearClipPlane;

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            return new Vector3(position.x / Screen.width, position.y / Screen.height, position.z);
        }

        /// <summary>The z of the screen point is the distance in front of the camera.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 viewport = ScreenToViewportPoint(position);
            Vector3 camera = transform.position;
            return new Vector3(
                camera.x + (viewport.x - 0.5f) * 2f * HalfWidth,
                camera.y + (viewport.y - 0.5f) * 2f * _orthographicSize,
                camera.z + position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 camera = transform.position;
            return new Vector3(
                ((position.x - camera.x) / (2f * HalfWidth) + 0.5f) * Screen.width,
                ((position.y - camera.y) / (2f * _orthographicSize) + 0.5f) * Screen.height,
                position.z - camera.z);
        }

        private float HalfWidth => _orthographicSize * Screen.width / Screen.height;
    }
}
