// Stand-in for UnityEngine.Matrix4x4: a transform matrix. Callers only build one and pass it on (to
// Gizmos), so it keeps nothing.
namespace UnityEngine
{
    public struct Matrix4x4
    {
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            return default;
        }
    }
}
