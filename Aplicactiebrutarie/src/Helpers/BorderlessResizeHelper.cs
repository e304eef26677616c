using System;
using System.Windows;
using System.Windows.Interop;

namespace Aplicactie_brutarie.Helpers
{
    /// <summary>
    /// Enables resize by edges/corners on a Window with WindowStyle="None".
    /// Handles WM_NCHITTEST to tell Windows which area is resizable vs draggable.
    /// </summary>
    public static class BorderlessResizeHelper
    {
        private const int WM_NCHITTEST = 0x0084;

        // Hit test zones
        private const int HTLEFT = 10;
        private const int HTRIGHT = 11;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;
        private const int HTBOTTOM = 15;
        private const int HTBOTTOMLEFT = 16;
        private const int HTBOTTOMRIGHT = 17;

        /// <summary>
        /// How many pixels from the window edge count as a resize border.
        /// </summary>
        private const int RESIZE_BORDER = 6;

        /// <summary>
        /// Call this in the window constructor or Loaded event to enable edge resizing.
        /// </summary>
        public static void Enable(Window window)
        {
            // The native handle exists only from SourceInitialized on, so the hook is attached
            // there instead of immediately.
            window.SourceInitialized += (s, e) =>
            {
                var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
                // The lambda captures the window so the hit test can use its size and convert
                // screen points.
                source?.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                    WndProc(window, msg, lParam, ref handled));
            };
        }

        /// <summary>
        /// Returning IntPtr.Zero with handled left false lets the default hit testing run for every
        /// other message and for points off the border.
        /// </summary>
        private static IntPtr WndProc(Window window, int msg, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_NCHITTEST)
            {
                // Get mouse position relative to window
                var mousePos = window.PointFromScreen(new Point(LOWORD(lParam), HIWORD(lParam)));

                int result = HitTest(mousePos, window.ActualWidth, window.ActualHeight);

                // A result of 0 means the point is inside the client area, so the message is left
                // for normal processing.
                if (result != 0)
                {
                    handled = true;
                    return new IntPtr(result);
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Corners are tested before edges, so a point inside both bands resizes diagonally; with
        /// RESIZE_BORDER 6 and width 800, X 0..5 counts as left and X 794..799 as right.
        /// </summary>
        private static int HitTest(Point pos, double width, double height)
        {
            bool left = pos.X < RESIZE_BORDER;
            bool right = pos.X >= width - RESIZE_BORDER;
            bool top = pos.Y < RESIZE_BORDER;
            bool bottom = pos.Y >= height - RESIZE_BORDER;

            if (top && left) return HTTOPLEFT;
            if (top && right) return HTTOPRIGHT;
            if (bottom && left) return HTBOTTOMLEFT;
            if (bottom && right) return HTBOTTOMRIGHT;
            if (left) return HTLEFT;
            if (right) return HTRIGHT;
            if (top) return HTTOP;
            if (bottom) return HTBOTTOM;

            return 0; // Not on border — let WPF handle it (drag)
        }

        /// <summary>
        /// The cast to short keeps the sign, so coordinates on a monitor left of or above the
        /// primary one come out negative; 0xFFFF read this way gives -1, not 65535.
        /// </summary>
        private static int LOWORD(IntPtr ptr) => (short)((long)ptr & 0xFFFF);
        private static int HIWORD(IntPtr ptr) => (short)(((long)ptr >> 16) & 0xFFFF);
    }
}
