using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;

namespace ST1AppUpdateHelper
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            try
            {
                bool clear = false;
                bool show = false;

                string[] args = Environment.GetCommandLineArgs();
                if (args.Length >= 2) // If arguments are passed with /clear or /show, a new instance was launched from SELVELIA_App_Tool.
                {
                    foreach (string argument in args) // This foreach loop is somewhat redundant because there is going to be one new instance launched for each /clear or /show argument.
                    {
                        // Arguments are matched without case, and args[0] is the exe path, so it
                        // never matches a switch.
                        if (argument.ToLower().Equals("/clear") || argument.ToLower().Equals("-clear")) // We want to make sure no matter if there are multiple /clear or /show commands, we only do one of each and always clear first if there are multiple.
                        {
                            clear = true;
                        }
                        if (argument.ToLower().Equals("/show") || argument.ToLower().Equals("-show"))
                        {
                            show = true;
                        }
                    }
                }

                // Clear takes precedence: when both switches are passed, only the clear runs and
                // nothing is shown.
                if (clear) // If the /clear command is used, all toast notifications should be cleared.
                {
                    ToastNotificationManagerCompat.History.Clear();
                }
                else if (show) // If the /show command is used, update notifications need to be shown.
                {
                    // The count covers every notification of this app still in the notification
                    // center, so any leftover one suppresses a new toast.
                    if (ToastNotificationManagerCompat.History.GetHistory().Count == 0) // We don't want to spam users with more update notifications.
                    {
                        string updatesAvailableText;

                        // The parent culture's two-letter code is used, so regional cultures such
                        // as de-AT and de-CH share one translation; unlisted languages fall back
                        // to English.
                        switch (CultureInfo.CurrentCulture.Parent.TwoLetterISOLanguageName)
                        { // Language translation for update notifications. (We only want to translate one test for this one notification.)
                            case ("de"):
                                updatesAvailableText = "Updates sind verfügbar";
                                break;
                            case ("es"):
                                updatesAvailableText = "Hay actualizaciones disponibles";
                                break;
                            case ("fr"):
                                updatesAvailableText = "Des mises à jour sont disponibles";
                                break;
                            case ("ja"):
                                updatesAvailableText = "利用可能な更新があります";
                                break;
                            case ("nl"):
                                updatesAvailableText = "Updates zijn beschikbaar";
                                break;
                            case ("pt"):
                                updatesAvailableText = "Há atualizações disponíveis";
                                break;
                            default:
                                updatesAvailableText = "Updates are available";
                                break;
                        }

                        new ToastContentBuilder()
                            .AddText(updatesAvailableText)
                            .Show();
                    }
                }
                else if (ToastNotificationManagerCompat.WasCurrentProcessToastActivated()) // If neither /clear nor /show was passed, was this a toast notification launch?
                { // Open the update page of the device settings tool.
                    string appDeviceSettingsPath = @"C:\Program Files\DorneBex\ST1AppDeviceSettings.exe";
                    Process.Start(new ProcessStartInfo { FileName = appDeviceSettingsPath, Arguments = "-update_page" });
                }
            }
            catch { }
            // The window is never shown, so the app must be shut down explicitly or the process
            // would keep running.
            System.Windows.Application.Current.Shutdown();
        }
    }

    class PreProgram
    {
        [STAThread]
        public static void Main()
        {
            // The handler is attached before App.Main runs so that any assembly the WPF app needs,
            // including the notifications library, can be supplied from this exe's embedded
            // resources.
            AppDomain.CurrentDomain.AssemblyResolve += new System.ResolveEventHandler(OnResolveAssembly);
            ST1AppUpdateHelper.App.Main();
        }

        private static System.Reflection.Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            System.Reflection.Assembly exeAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            System.Reflection.AssemblyName assemblyName = new System.Reflection.AssemblyName(args.Name);

            // Resolve the requested assembly from the resources embedded in this exe.
            var dllName = assemblyName.Name + ".dll";
            // Satellite assemblies for a non-invariant culture are looked up under a
            // culture-prefixed name, for example "de\Name.dll" instead of "Name.dll".
            if (!assemblyName.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture))
            {
                dllName = string.Format("{0}\\{1}", assemblyName.CultureInfo, dllName);
            }
            using (var stream = exeAssembly.GetManifestResourceStream(dllName))
            {
                if (stream == null)
                {
                    // Returning null lets the runtime fall back to its normal probing and fail as
                    // usual if nothing else supplies the assembly.
                    return null;
                }
                var assemblyData = new Byte[stream.Length];
                stream.Read(assemblyData, 0, assemblyData.Length);
                return System.Reflection.Assembly.Load(assemblyData);
            }
        }
    }
}
