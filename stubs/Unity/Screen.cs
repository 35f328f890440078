// Stand-in for UnityEngine.Screen: the game window's size in pixels (a fixed 1920x1080 here).
namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }
}
