using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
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
        /// runs to its end, with the restoring text on screen, before the window opens as usual.
        /// </summary>
        private async void OnAppStartup(object sender, StartupEventArgs e)
        {
            string args = String.Join(" ", e.Args);
            Window restoring = null;

            if (args.Contains(MiscModel.RESTART_RESTORE_ALL_DEFAULTS))
            {
                restoring = new Window
                {
                    Content = new TextBlock { Text = Translations.Translate(Translations.StringRestoringDefaultSettingsDescription), Margin = new Thickness(20) },
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                restoring.Show();
                // The main window made below takes its place as the application's main window.
                this.MainWindow = null;
                try
                {
                    string setDefaults = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), SET_DEFAULTS_EXE);
                    using (Process process = Process.Start(setDefaults))
                    {
                        await Task.Run(() => process.WaitForExit());
                    }
                }
                catch
                {
                    // Missing or refused; the window opens with the settings as they are.
                }
            }

            MainWindow mainWindow = new MainWindow(args);
            mainWindow.Show();
            // Closed only now, so the application never runs without a window and shuts down.
            restoring?.Close();
        }
    }
}
