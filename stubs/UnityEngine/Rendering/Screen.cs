// Stand-in for Unity's Screen (a fixed 1920x1080 main display, no window) and Gizmos (editor drawing: the colour is kept, nothing is drawn).
namespace UnityEngine
{
    public struct Resolution
    {
        public int width, height;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static Resolution currentResolution => new Resolution { width = width, height = height };
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }
}
