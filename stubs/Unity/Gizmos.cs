// Stand-in for UnityEngine.Gizmos and Matrix4x4: editor drawing, which draws nothing outside the editor;
// the colour and matrix are kept so callers can restore them.
namespace UnityEngine
{
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }

        public static void DrawCube(Vector3 center, Vector3 size)
        {
        }
    }

    /// <summary>A transform matrix as the gizmo calls pass it along (nothing reads its entries).</summary>
    public struct Matrix4x4
    {
        public static Matrix4x4 identity => default;

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            return default;
        }
    }
}
