// Stand-in for UnityEngine.Cursor and CursorMode: remembers the cursor texture and hotspot last set
// (no window to show them in).
namespace UnityEngine
{
    public enum CursorMode
    {
        Auto = 0,
        ForceSoftware = 1
    }

    public static class Cursor
    {
        internal static Texture2D Texture { get; private set; }

        internal static Vector2 Hotspot { get; private set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            Texture = texture;
            Hotspot = hotspot;
        }
    }
}
