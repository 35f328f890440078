// Stand-in for UnityEngine.Gizmos: editor drawing, which draws nothing outside the editor; the colour
// and matrix are kept so callers can restore them.
namespace UnityEngine
{
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static Matrix4x4 matrix { get; set; }

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }
    }
}
