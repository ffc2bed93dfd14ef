using System;
using System.Windows;
using System.Threading;

namespace ST1AppDiagnostic
{
    public partial class App : Application
    {
        private const string UniqueMutexName = "{D016C31D-3FB3-448D-82BD-1E491AAF685D}";
        private const string UniqueEventName = "{5601799A-FA11-4F59-BC27-D06DC0A0BDE8}";

        private Mutex mutex;
        private EventWaitHandle eventWaitHandle;

        /// <summary>
        /// Only the first launch keeps running and starts MainWindow hidden, after it has its handle and
        /// has registered for device notifications; a later launch signals it and exits.
        /// </summary>
        private void OnAppStartup(object sender, StartupEventArgs e)
        {
            mutex = new Mutex(true, UniqueMutexName, out bool createdNew);
            eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, UniqueEventName);

            if (createdNew)
            {
                new Thread(() =>
                {
                    while (eventWaitHandle.WaitOne())
                        Current.Dispatcher.BeginInvoke(new Action(() => ((MainWindow)Current.MainWindow).BringToForeground()));
                })
                { IsBackground = true }.Start();

                // The monitor runs in the background: the window is shown once so that its handle
                // exists and device notifications are registered, then hidden.
                var window = new MainWindow();
                window.Show();
                window.Hide();
            }
            else
            {
                eventWaitHandle.Set();
                eventWaitHandle.Dispose();
                mutex.Dispose();
                Shutdown();
            }
        }
    }
}
