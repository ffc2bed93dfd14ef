/*
 * Keeps one running instance: the first process owns a named mutex and waits on a named event,
 * while each later process signals that event and exits, bringing the first window forward.
 */
using System;
using System.Windows;
using System.Threading;

namespace RaltaNia
{
    public partial class App : Application
    {
        private void OnAppStartup(object sender, StartupEventArgs e)
        {
            mutex = new Mutex(true, UniqueMutexName, out bool createdNew);
            eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, UniqueEventName);

            if (createdNew)
            {
                new Thread(() =>
                {
                    // The AutoReset event wakes this loop once per Set, and window calls go
                    // through the dispatcher to the UI thread.
                    while (eventWaitHandle.WaitOne())
                        Current.Dispatcher.BeginInvoke(new Action(() => ((MainWindow)Current.MainWindow).BringToForeground()));
                })
                { IsBackground = true }.Start();

                new MainWindow().Show();
            }
            else
            {
                // Wakes the first instance before this one quits.
                eventWaitHandle.Set();
                eventWaitHandle.Dispose();
                mutex.Dispose();
                Shutdown();
            }
        }
    }
}
