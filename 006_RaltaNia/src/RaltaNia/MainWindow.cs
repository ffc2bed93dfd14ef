/*
 * Brings the window to the front by showing and restoring it if it is minimized or hidden;
 * switching Topmost on and then off lifts it above other windows without keeping it pinned there.
 */
using System.Windows;

namespace RaltaNia
{
    public class MainWindow : Window
    {
        public void BringToForeground()
        {
            if (this.WindowState == WindowState.Minimized || this.Visibility == Visibility.Hidden)
            {
                this.Show();
                this.WindowState = WindowState.Normal;
            }

            this.Activate();
            this.Topmost = true;
            this.Topmost = false;
            this.Focus();
        }
    }
}
