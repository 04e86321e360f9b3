// Stand-in for Android's Android.Graphics (the Android host is not available here): an ARGB colour.
namespace Android.Graphics
{
    public struct Color
    {
        public Color(int argb) { ToArgb = argb; }

        public Color(byte r, byte g, byte b, byte a) { ToArgb = (a << 24) | (r << 16) | (g << 8) | b; }

        public static Color Transparent => new Color(0);

        public int ToArgb { get; }
    }
}

namespace Android.Graphics.Drawables
{
    // Named by the app's using directives only.
    public class Drawable : Java.Lang.Object
    {
    }
}
