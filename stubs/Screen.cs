// Stand-in for System.Windows.Forms.Screen, which .NET has no Linux version of: only the members
// that Xmas calls, reading the primary screen's size from the X display through libX11.
using System.Drawing;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    public class Screen
    {
        private const string LibX11 = "libX11.so.6";

        public Rectangle Bounds { get; private set; }

        public static Screen PrimaryScreen
        {
            get
            {
                IntPtr display = XOpenDisplay(null);
                if (display == IntPtr.Zero)
                    throw new InvalidOperationException("Cannot open the X display");

                int screen = XDefaultScreen(display);
                // Bounds covers the whole X screen, every monitor, unlike Windows' primary-monitor
                // bounds.
                var bounds = new Rectangle(0, 0, XDisplayWidth(display, screen), XDisplayHeight(display, screen));
                XCloseDisplay(display);
                return new Screen { Bounds = bounds };
            }
        }

        [DllImport(LibX11)]
        private static extern IntPtr XOpenDisplay(string displayName);

        [DllImport(LibX11)]
        private static extern int XDefaultScreen(IntPtr display);

        [DllImport(LibX11)]
        private static extern int XDisplayWidth(IntPtr display, int screen);

        [DllImport(LibX11)]
        private static extern int XDisplayHeight(IntPtr display, int screen);

        [DllImport(LibX11)]
        private static extern int XCloseDisplay(IntPtr display);
    }
}
