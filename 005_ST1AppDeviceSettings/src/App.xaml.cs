using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using ST1AppDeviceSettings.Models;

namespace ST1AppDeviceSettings
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        internal const string SET_DEFAULTS_EXE = "ST1AppSetDefaults.exe";

        /// <summary>
        /// The switches are joined into one string, which the pages search. -restore_all_defaults
        /// comes from the Misc page's elevated restart: the set-defaults program beside this exe
        /// runs to its end before the window opens as usual.
        /// </summary>
        private void OnAppStartup(object sender, StartupEventArgs e)
        {
            string args = String.Join(" ", e.Args);

            if (args.Contains(MiscModel.RESTART_RESTORE_ALL_DEFAULTS))
            {
                try
                {
                    string setDefaults = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), SET_DEFAULTS_EXE);
                    using (Process process = Process.Start(setDefaults))
                    {
                        process.WaitForExit();
                    }
                }
                catch
                {
                    // Missing or refused; the window opens with the settings as they are.
                }
            }

            MainWindow mainWindow = new MainWindow(args);
            mainWindow.Show();
        }
    }
}
