using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using UpdateServer;
using Xunit;

namespace ST1SvcUpdateHelper.Tests
{
    /// <summary>
    /// Runs the service as the service host does (OnStart, its timer, OnCustomCommand, OnStop) on
    /// the native stand-in, with a per-test state folder, and the update server stand-in serving a
    /// folder of Manifests.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private const long UPDATE_FREQUENCY_TICKS = 6048000000000; // the service's default, 7 days

        private class Host : ST1SvcUpdateHelper
        {
            public void Start() { OnStart(new string[0]); }
            public void Halt() { OnStop(); }
            public void Command(int command) { OnCustomCommand(command); }
            public void Lock()
            {
                OnSessionChange((SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription),
                    BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { SessionChangeReason.SessionLock, 1 }, null));
            }
            /// <summary>The timer's callback, as a thread-pool thread runs it.</summary>
            public void Tick()
            {
                typeof(ST1SvcUpdateHelper).GetMethod("CheckForUpdatesTimerCallback", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { null });
            }
        }

        private const string RUNS = "/tmp/ST1SvcUpdateHelper.Tests/runs";

        private readonly string dir = Path.Combine(RUNS, Guid.NewGuid().ToString("N"));
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly Host service = new Host();

        static ServiceTests()
        {
            if (Directory.Exists(RUNS))
                Directory.Delete(RUNS, true);
            WebRequest.RegisterPrefix("https://osupdates.example/", new FolderWebRequestCreate());
        }

        public ServiceTests()
        {
            Directory.CreateDirectory(State(""));
            Environment.SetEnvironmentVariable("ST1_STUB_STATE", State(""));
            Environment.SetEnvironmentVariable("ProgramW6432", Path.Combine(dir, "pf"));
            // The Windows folder falls back to the relative "c:\Windows" here; its Inf folder lets the
            // driver check of the normal phase run.
            Environment.CurrentDirectory = dir;
            Directory.CreateDirectory(Path.Combine(dir, "c:\\Windows", "Inf"));

            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\DorneBex", false);
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\DorneBex").Close();
            SetValue("CheckForUpdatesAutomatically", 1, RegistryValueKind.DWord);
        }

        public void Dispose()
        {
            service.Halt();
            Environment.CurrentDirectory = previousDirectory;
        }

        // Mono's registry loses values on a key held open while another handle closes: each access
        // opens the key afresh, as the service does.
        private static object Value(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DorneBex"))
                return key.GetValue(name);
        }

        private static void SetValue(string name, object value, RegistryValueKind kind)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DorneBex", true))
                key.SetValue(name, value, kind);
        }

        private string State(string name)
        {
            return Path.Combine(dir, "state", name);
        }

        private void WriteState(string name, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(State(name)));
            File.WriteAllText(State(name), text);
        }

        private void WriteFirmware(string variable, params int[] setOffsets)
        {
            byte[] data = new byte[300];
            foreach (int offset in setOffsets)
                data[offset] = 1;
            Directory.CreateDirectory(State("firmware"));
            File.WriteAllBytes(State("firmware/" + variable), data);
        }

        /// <summary>
        /// Serves the given manifest folder and makes the first check due a second after the start.
        /// </summary>
        private void CheckSoonAgainst(string manifests)
        {
            Environment.SetEnvironmentVariable("ST1_UPDATE_SERVER", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Manifests", manifests));
            SetValue("LastCheckedTicks", DateTime.UtcNow.Ticks - UPDATE_FREQUENCY_TICKS + TimeSpan.TicksPerSecond, RegistryValueKind.QWord);
        }

        /// <summary>
        /// The lines of a state file that the stand-in writes from another thread, once written.
        /// </summary>
        private string[] WaitForLines(string name)
        {
            for (int i = 0; i < 100 && !(File.Exists(State(name)) && new FileInfo(State(name)).Length > 0); i++)
                Thread.Sleep(100);
            return File.Exists(State(name)) ? File.ReadAllLines(State(name)) : new string[0];
        }

        [Fact]
        public void StartWritesUpdateFlagsFromTheFirmwareVariables()
        {
            WriteFirmware("Setup-a04a27f4-df00-4d42-b552-39511302113d", 233);        // Bluetooth on, LEDs off
            WriteFirmware("PchSetup-4570b7f1-ade8-4943-8dc3-406472842384", 45);     // front camera on, cell and WiFi off
            // The back camera's variable is missing: its driver stays eligible.

            service.Start();

            Assert.Equal(8 + 1 + 2, Value("UpdateFlags"));
        }

        [Fact]
        public void WithoutTheFirmwarePrivilegeEveryDriverStaysEligible()
        {
            Directory.CreateDirectory(State("process/privileges"));
            WriteFirmware("Setup-a04a27f4-df00-4d42-b552-39511302113d");
            WriteFirmware("PchSetup-4570b7f1-ade8-4943-8dc3-406472842384");
            WriteFirmware("Setup-ec87d643-eba4-4bb5-a1e5-3f3e36b20da9");

            service.Start();

            Assert.Equal(0x3F, Value("UpdateFlags"));
        }

        [Fact]
        public void OutOfDateEarlyManifestSetsUpdateAvailableAndStartsTheNotifier()
        {
            WriteState("session/console", "1");
            CheckSoonAgainst("outdated");

            service.Start();

            string notifier = Path.Combine(dir, "pf", "DorneBex", "ST1AppUpdateHelper.exe");
            Assert.Equal(new[] { "1\twinsta0\\default\t\"" + notifier + "\" /show" }, WaitForLines("processes"));
            Assert.Equal(1, Value("UpdateAvailable"));
        }

        [Fact]
        public void UpToDateEarlyManifestFindsNothingAndGoesOnToTheNormalManifest()
        {
            // Served from a copy of Manifests/current, so the normal manifest can be changed later.
            string server = Path.Combine(dir, "server");
            string manifests = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Manifests");
            Directory.CreateDirectory(Path.Combine(server, "selvelia"));
            foreach (string file in Directory.GetFiles(Path.Combine(manifests, "current", "selvelia")))
                File.Copy(file, Path.Combine(server, "selvelia", Path.GetFileName(file)));
            CheckSoonAgainst(server);
            object lastChecked = Value("LastCheckedTicks");

            service.Start();
            Thread.Sleep(3000);

            // The normal phase stops at WMI: a failed check keeps LastCheckedTicks (only a finished
            // check moves it) and finds nothing.
            Assert.Null(Value("UpdateAvailable"));
            Assert.Equal(lastChecked, Value("LastCheckedTicks"));

            // Only after an early check that found nothing is the normal manifest read, and the
            // out-of-date entry it now holds is found.
            File.Copy(Path.Combine(manifests, "outdated", "selvelia", "ST1AppDeviceSettings.xml"), Path.Combine(server, "selvelia", "ST1update.xml"), true);
            service.Halt();
            CheckSoonAgainst(server);
            service.Start();
            for (int i = 0; i < 100 && Value("UpdateAvailable") == null; i++)
                Thread.Sleep(100);

            Assert.Equal(1, Value("UpdateAvailable"));
        }

        [Fact]
        public void ALockDuringACheckLetsTheCheckFinish()
        {
            // The lock disposes the timer while a callback that had already started is still
            // checking: the failed check and the found update both end without the timer.
            WriteState("session/console", "1");
            SetValue("LastCheckedTicks", DateTime.UtcNow.Ticks, RegistryValueKind.QWord);
            service.Start();
            service.Lock();

            CheckSoonAgainst("current");
            service.Tick();
            Assert.Null(Value("UpdateAvailable"));

            CheckSoonAgainst("outdated");
            service.Tick();
            Assert.Equal(1, Value("UpdateAvailable"));
            Assert.Single(WaitForLines("processes"));
        }

        [Fact]
        public void CustomCommand128ResetsLastCheckedTicks()
        {
            SetValue("LastCheckedTicks", 1L, RegistryValueKind.QWord);
            SetValue("CheckForUpdatesAutomatically", 0, RegistryValueKind.DWord);
            service.Start();
            long before = DateTime.UtcNow.Ticks;

            service.Command(128);

            long lastChecked = (long)Value("LastCheckedTicks");
            Assert.InRange(lastChecked, before, DateTime.UtcNow.Ticks);
        }

        [Fact]
        public void OnASierraCellModuleTheGnssDeviceIsRestarted()
        {
            WriteState("info/cell_type", "0x7411");
            WriteState("devclass/{4d36e97d-e325-11ce-bfc1-08002be10318}", "ACPI Fan\nSierra Wireless Gnss Device\nSierra Wireless Gnss Device 2\n");
            SetValue("RestartSierraGnssDelayMs", 0, RegistryValueKind.DWord);

            service.Start();

            Assert.Equal(new[] { "propchange\tSierra Wireless Gnss Device" }, WaitForLines("device_changes"));
        }
    }
}
