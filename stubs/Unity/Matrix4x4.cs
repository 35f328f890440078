// Stand-in for UnityEngine.Matrix4x4: a transform matrix, kept as the translation, rotation and scale
// it was made from (callers only build and pass it on).
namespace UnityEngine
{
    public struct Matrix4x4
    {
        private readonly Vector3 _translation;
        private readonly Quaternion _rotation;
        private readonly Vector3 _scale;

        private Matrix4x4(Vector3 translation, Quaternion rotation, Vector3 scale)
        {
            _translation = translation;
            _rotation = rotation;
            _scale = scale;
        }

        public static Matrix4x4 identity => TRS(Vector3.zero, Quaternion.identity, Vector3.one);

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            return new Matrix4x4(pos, q, s);
        }
    }
}
