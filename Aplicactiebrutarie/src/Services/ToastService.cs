/*
 * Shows a borderless, transparent green message window owned by the given window, places it once
 * its size is known and closes it with a DispatcherTimer after the given time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Aplicactie_brutarie.Services
{
    /// <summary>
    /// Short confirmation messages shown over the bottom of a window; they close by themselves.
    /// </summary>
    public static class ToastService
    {
        /// <summary>
        /// Must be called on the UI thread, since it creates a Window and a DispatcherTimer, which
        /// binds to the current thread's dispatcher.
        /// </summary>
        public static void Success(Window owner, string message, int durationMs = 3000)
        {
            // Owner keeps the toast above its window, and ShowActivated false leaves the keyboard
            // focus where it was.
            var toast = new Window
            {
                Owner = owner,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowInTaskbar = false,
                ShowActivated = false,
                Content = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(16, 10, 16, 10),
                    Child = new TextBlock { Text = message, Foreground = Brushes.White, FontSize = 13 }
                }
            };
            // Centred horizontally, 40 px above the owner's bottom edge, once the size is known.
            toast.Loaded += (_, _) =>
            {
                // ActualWidth is only known after layout, hence the Loaded handler; for an owner
                // at Left 100 and 800 wide, a 200-wide toast gets Left 100 + (800 - 200) / 2 =
                // 400.
                toast.Left = owner.Left + (owner.ActualWidth - toast.ActualWidth) / 2;
                // For an owner at Top 50 and 600 high, a 40-high toast gets Top 50 + 600 - 40 - 40
                // = 570.
                toast.Top = owner.Top + owner.ActualHeight - toast.ActualHeight - 40;
            };

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(durationMs) };
            // Stopping first makes the timer fire only once, so Close is not called again on a
            // closed window.
            timer.Tick += (_, _) => { timer.Stop(); toast.Close(); };
            toast.Show();
            // Started after Show, so the duration counts from when the toast appears.
            timer.Start();
        }
    }
}
