// Stand-in for UnityEngine.Screen: the size of the game view in pixels.
// Minimal placeholder for the UI stand-in; the camera/screen stand-in replaces it.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }
}
