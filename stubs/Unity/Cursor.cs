// Stand-in for UnityEngine.Cursor and CursorMode: there is no window to show a cursor in, so setting
// one changes nothing.
namespace UnityEngine
{
    public enum CursorMode
    {
        Auto = 0
    }

    public static class Cursor
    {
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
        }
    }
}
