namespace Raid.Core.Space
{
    /// <summary>
    /// A point on the screen, in pixels.
    /// </summary>
    public readonly struct ScreenPoint
    {
        public ScreenPoint(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; }

        public float Y { get; }
    }
}
