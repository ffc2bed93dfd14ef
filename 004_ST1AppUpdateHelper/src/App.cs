/*
 * Allows one running copy per named system mutex. Startup takes the mutex and creates the main
 * window only when this process created it. Otherwise it closes its handle and shuts down.
 */
using System.Windows;
using System.Threading;

namespace ST1AppUpdateHelper
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        private const string UniqueMutexName = "{50DE9E6D-7C2E-4D6F-8903-4D89B0B11C4A}";

        private volatile Mutex mutex;

        private void OnAppStartup(object sender, StartupEventArgs e)
        {
            bool createdNew;
            this.mutex = new Mutex(true, UniqueMutexName, out createdNew);
            if (createdNew)
            {
                new MainWindow();
            }
            else
            {
                // A later instance never gained ownership despite requesting it, so it only closes
                // its handle before exiting.
                this.mutex.Dispose();
                Shutdown();
            }
        }
    }
}
