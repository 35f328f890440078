// Stand-in for UnityEngine.Rect: a 2D rectangle by position and size.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// The four values are read-only here, while Unity's Rect also lets x, y, width and height
        /// be set.
        /// </summary>
        public float x { get; }

        public float y { get; }

        public float width { get; }

        public float height { get; }

        public float xMin => x;

        public float yMin => y;

        public float xMax => x + width;

        public float yMax => y + height;

        public Vector2 center => new Vector2(x + width * 0.5f, y + height * 0.5f);
    }
}
