// Stand-in for UnityEngine.Vector3Int: an integer 3D vector (grid cells).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Vector3Int
    {
        public int x;
        public int y;
        public int z;

        public Vector3Int(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
