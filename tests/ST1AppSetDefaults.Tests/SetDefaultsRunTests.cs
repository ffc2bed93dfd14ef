/*
 * Runs the defaults program under Mono four times at once, each run in its own temp folder with
 * its own device state, registry and home, and checks what each run left behind. SetDefaultsRun
 * builds one run's folder and state files, starts and waits for the process, reads its log, and
 * reads Mono's file-backed registry back as text or bytes. SetDefaultsRuns is the class fixture:
 * it creates the four runs with different XML and device state, starts them all before waiting on
 * any, and deletes them on dispose. Each test reads the results of one run and starts no process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ST1AppSetDefaults.Tests
{
    /// <summary>
    /// One run of `mono ST1AppSetDefaults.exe` in its own folder, with its own stand-in state,
    /// registry and home. The stand-in library comes from the environment that
    /// `. stubs/stubs.sh` exports (LD_LIBRARY_PATH, MONO_CONFIG).
    /// </summary>
    public class SetDefaultsRun
    {
        /// <summary>
        /// The run's working folder, where the program reads its XML and writes its log.
        /// </summary>
        internal readonly string Folder;
        /// <summary>
        /// Passed to the process as ST1_STUB_STATE; each device value is one file below it, written
        /// by With and read by StateValue.
        /// </summary>
        internal readonly string State;
        /// <summary>
        /// Passed as MONO_REGISTRY_PATH; HKLM keys are folders under its LocalMachine subfolder.
        /// </summary>
        private readonly string _registry;
        /// <summary>
        /// Passed as HOME, which puts HKCU under .mono/registry/CurrentUser inside this folder.
        /// </summary>
        private readonly string _home;
        private Process _process;
        /// <summary>
        /// Both this field and Log are set only by Wait.
        /// </summary>
        internal int ExitCode;
        internal string Log;

        /// <summary>
        /// Creating the state folder also creates Folder; a null xml leaves no settings file, so
        /// the run falls back to the program's built-in defaults.
        /// </summary>
        internal SetDefaultsRun(string root, string name, string xml)
        {
            Folder = Path.Combine(root, name);
            State = Path.Combine(Folder, "state");
            _registry = Path.Combine(Folder, "registry");
            _home = Path.Combine(Folder, "home");
            Directory.CreateDirectory(State);
            // On Unix the backslash is not a path separator, so this is a single file in Folder
            // whose name is DorneBex\DefaultSettings.xml, with no subfolder.
            if (xml != null)
            {
                // Mono gives an empty Program Files folder, so the program looks for this name in
                // its working folder.
                File.WriteAllText(Path.Combine(Folder, "DorneBex\\DefaultSettings.xml"), xml);
            }
        }

        /// <summary>
        /// Writes one device value as text, creating its subfolders first: With("io/config", "16")
        /// writes state/io/config containing 16. Returns the run so calls can be chained.
        /// </summary>
        internal SetDefaultsRun With(string stateName, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(State, stateName)));
            File.WriteAllText(Path.Combine(State, stateName), value);
            return this;
        }

        /// <summary>Creates an HKLM key the way Mono keeps it (a lower case folder).</summary>
        internal SetDefaultsRun WithKey(string key)
        {
            // KeyFolder maps SOFTWARE\DorneBex to registry/LocalMachine/software/dornebex; Hklm
            // later reads values.xml from that same folder.
            Directory.CreateDirectory(KeyFolder(Path.Combine(_registry, "LocalMachine"), key));
            return this;
        }

        /// <summary>
        /// Starts the process without waiting for it, so several runs can overlap; Wait must be
        /// called afterwards.
        /// </summary>
        internal void Start()
        {
            // The child inherits LD_LIBRARY_PATH and MONO_CONFIG from this process, so the check
            // fails early when they were never exported.
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_CONFIG")), "source stubs/stubs.sh before dotnet test");
            // The assembly path is quoted so that a path containing spaces stays one argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\"");
            // Shell execution must be off for the EnvironmentVariables set below to reach the
            // child.
            start.UseShellExecute = false;
            start.WorkingDirectory = Folder;
            start.EnvironmentVariables["ST1_STUB_STATE"] = State;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = _registry;
            start.EnvironmentVariables["HOME"] = _home;
            _process = Process.Start(start);
        }

        internal void Wait()
        {
            // Allows five minutes, well over the roughly 95 s a run takes; on a timeout the
            // assertion fails before ExitCode is read.
            Assert.True(_process.WaitForExit(300000), "ST1AppSetDefaults did not end");
            ExitCode = _process.ExitCode;
            // A second path that does not start with '/' is not rooted on Unix, so this names a
            // single file in Folder called c:\Program Files\DorneBex\SetDefaults.log; ReadAllText
            // throws if the run wrote no log.
            Log = File.ReadAllText(Path.Combine(Folder, "c:\\Program Files\\DorneBex\\SetDefaults.log"));
        }

        internal string StateValue(string stateName)
        {
            // Trimmed so that trailing whitespace or a newline in the file does not affect
            // comparisons.
            return File.ReadAllText(Path.Combine(State, stateName)).Trim();
        }

        internal string Hklm(string key, string name)
        {
            return RegistryValue(Path.Combine(_registry, "LocalMachine"), key, name);
        }

        internal string Hkcu(string key, string name)
        {
            // Mono keeps HKCU under $HOME/.mono/registry/CurrentUser, so giving each run its own
            // HOME keeps the runs' user keys apart.
            return RegistryValue(Path.Combine(_home, ".mono", "registry", "CurrentUser"), key, name);
        }

        internal byte[] HkcuBytes(string key, string name)
        {
            // Mono stores binary values in values.xml as Base64 text, so {0x02, 0x6F, 0x00} is
            // stored as Am8A; a missing value gives null here, and FromBase64String throws on
            // null.
            return Convert.FromBase64String(Hkcu(key, name));
        }

        private static string KeyFolder(string hive, string key)
        {
            // Lower-cases the key and turns backslashes into '/', so SOFTWARE\DorneBex\KeypadUser
            // becomes hive/software/dornebex/keypaduser.
            return Path.Combine(hive, key.ToLowerInvariant().Replace('\\', '/'));
        }

        /// <summary>A value from Mono's values.xml of the key, null when the key or value is missing.</summary>
        private static string RegistryValue(string hive, string key, string name)
        {
            string file = Path.Combine(KeyFolder(hive, key), "values.xml");
            if (!File.Exists(file))
            {
                return null;
            }
            // Takes the text of the first value element whose name attribute matches;
            // FirstOrDefault yields null when none matches.
            return XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }
    }

    /// <summary>
    /// The four runs start together: each spends about 95 s in the GNSS retries, as WMI is not
    /// there under Mono.
    /// </summary>
    public class SetDefaultsRuns : IDisposable
    {
        internal const string KEY_EDGE_SWIPE = "SOFTWARE\\Microsoft\\PolicyManager\\default\\LockDown\\AllowEdgeSwipe";
        internal const string KEY_VENDOR = "SOFTWARE\\DorneBex";

        internal readonly SetDefaultsRun Custom;
        internal readonly SetDefaultsRun NoXml;
        internal readonly SetDefaultsRun Malformed;
        internal readonly SetDefaultsRun Rejecting;
        /// <summary>
        /// A new GUID per fixture, written as 32 hex digits with "N", keeps this set of runs apart
        /// from any folders an earlier test session left on disk.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ST1AppSetDefaults.Tests", "runs", Guid.NewGuid().ToString("N"));

        public SetDefaultsRuns()
        {
            // Custom gives every section of the XML a non-default value and provides state for
            // both the IO and touch drivers.
            Custom = new SetDefaultsRun(_root, "custom",
                "<Settings>" +
                "<Keypad><AllUserSettings><KeypadBacklightBrightness>143</KeypadBacklightBrightness><ProgrammableButtonP1>13</ProgrammableButtonP1></AllUserSettings>" +
                "<PerUserSettings><KeypadBacklightBrightness>16</KeypadBacklightBrightness><ProgrammableButtonP8>32</ProgrammableButtonP8></PerUserSettings></Keypad>" +
                "<Touchscreen><TouchscreenProfile>3</TouchscreenProfile><AllowEdgeSwipe>true</AllowEdgeSwipe></Touchscreen>" +
                "<RS232><RS232Port>true</RS232Port><RS232SignalsEnabledDuringDeviceSleep>true</RS232SignalsEnabledDuringDeviceSleep>" +
                "<ConfigurePin9AsInputOrPowerSupply>4</ConfigurePin9AsInputOrPowerSupply><DisablePowerSupplyDuringDeviceSleep>true</DisablePowerSupplyDuringDeviceSleep></RS232>" +
                "<Misc><AutomaticallyPrepareBatteriesForLongTermStorage>true</AutomaticallyPrepareBatteriesForLongTermStorage></Misc>" +
                "<Update><CheckForUpdatesAutomatically>false</CheckForUpdatesAutomatically></Update>" +
                "</Settings>")
                .With("io/id", "1").With("io/config", "16").With("io/voltage", "5400")
                .With("touch/lcd_id", "7").With("touch/bundled_version", "12")
                .With("touch/loaded_type", "0").With("touch/loaded_version", "SFST07012")
                .WithKey(KEY_EDGE_SWIPE).WithKey(KEY_VENDOR);

            // No driver folders: the IO and touch drivers are absent.
            NoXml = new SetDefaultsRun(_root, "noxml", null).WithKey(KEY_VENDOR);

            // No built-in RS-232 (IO id 0); the loaded touch profile is an older version.
            Malformed = new SetDefaultsRun(_root, "malformed", "<Settings><Keypad>")
                .With("io/id", "0").With("io/config", "16")
                .With("touch/lcd_id", "7").With("touch/bundled_version", "12")
                .With("touch/loaded_type", "0").With("touch/loaded_version", "SFST07011")
                .WithKey(KEY_EDGE_SWIPE).WithKey(KEY_VENDOR);

            // A built-in port whose driver takes the config but rejects the pin-9 voltage.
            Rejecting = new SetDefaultsRun(_root, "rejecting", null)
                .With("io/id", "1").With("io/config", "0")
                .With("touch/lcd_id", "7").With("touch/bundled_version", "12")
                .With("touch/loaded_type", "0").With("touch/loaded_version", "SFST07012")
                .WithKey(KEY_EDGE_SWIPE).WithKey(KEY_VENDOR);
            // A folder stands where the voltage value's file would be, so it cannot be read or
            // written as a file; this is how this run's driver rejects the voltage.
            Directory.CreateDirectory(Path.Combine(Rejecting.State, "io", "voltage"));

            // All four processes start before any wait begins, so the fixture takes about the time
            // of one run rather than four.
            Custom.Start();
            NoXml.Start();
            Malformed.Start();
            Rejecting.Start();
            Custom.Wait();
            NoXml.Wait();
            Malformed.Wait();
            Rejecting.Wait();
        }

        /// <summary>
        /// Runs once all tests of the class are done and removes every run's folder, including its
        /// log and registry.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(_root, true);
        }
    }

    /// <summary>
    /// The fixture is built once and shared, so the four runs happen once for all the tests below,
    /// which only read their results.
    /// </summary>
    public class SetDefaultsRunTests : IClassFixture<SetDefaultsRuns>
    {
        private const string KEYPAD_SYSTEM = "SOFTWARE\\DorneBex\\KeypadSystem";
        private const string KEYPAD_USER = "SOFTWARE\\DorneBex\\KeypadUser";

        private readonly SetDefaultsRuns _runs;

        public SetDefaultsRunTests(SetDefaultsRuns runs)
        {
            _runs = runs;
        }

        [Fact]
        public void SettingsFromTheXmlLandInTheRegistryAndTheDevices()
        {
            SetDefaultsRun run = _runs.Custom;

            Assert.Equal(0, run.ExitCode);
            // The XML's all-user brightness of 143 lands in HKCU under KeypadSystem and is kept as
            // text in values.xml.
            Assert.Equal("143", run.Hkcu(KEYPAD_SYSTEM, "Brightness"));
            Assert.Equal(new byte[] { 0x02, 0x6F, 0x00 }, run.HkcuBytes(KEYPAD_SYSTEM, "Button_P1"));   // brightness up
            Assert.Equal("16", run.Hkcu(KEYPAD_USER, "Brightness"));
            Assert.Equal(new byte[] { 10, 0x00, 0x07 }, run.HkcuBytes(KEYPAD_USER, "Button_P8"));      // toggle touch screen

            // Port on, pin 9 tracks DTR at 12 V, power off in sleep, transceiver kept on in sleep.
            Assert.Equal("15", run.StateValue("io/config"));
            Assert.Equal("12400", run.StateValue("io/voltage"));

            // TouchscreenProfile 3 becomes loaded type 3, loaded at the bundled version 12.
            Assert.Equal("3", run.StateValue("touch/loaded_type"));
            Assert.Equal("SGLV07012", run.StateValue("touch/loaded_version"));
            // AllowEdgeSwipe true is stored as "1", and CheckForUpdatesAutomatically false is
            // stored as "0".
            Assert.Equal("1", run.Hklm(SetDefaultsRuns.KEY_EDGE_SWIPE, "value"));
            Assert.Equal("0", run.Hklm(SetDefaultsRuns.KEY_VENDOR, "CheckForUpdatesAutomatically"));
        }

        [Fact]
        public void WithoutXmlOrDriversTheBuiltInDefaultsApplyAndTheFailuresShowInTheExitCode()
        {
            SetDefaultsRun run = _runs.NoXml;

            // Each driver failure sets its own flag, and the flags are ORed into the exit code;
            // the keypad and update defaults are still written.
            Assert.Equal(Program.ERROR_UPDATING_TOUCH | Program.ERROR_UPDATING_RS232, run.ExitCode);
            Assert.Contains("DefaultSettings.xml was not found.", run.Log);
            Assert.Contains("Error opening handle to touchscreen driver", run.Log);
            Assert.Contains("Failed to open SELVELIA IO driver.", run.Log);
            Assert.Equal("64", run.Hkcu(KEYPAD_SYSTEM, "Brightness"));
            Assert.Equal(new byte[] { 10, 0x00, 0x01 }, run.HkcuBytes(KEYPAD_SYSTEM, "Button_P8"));   // toggle on-screen keyboard
            // The per-user defaults write no brightness value, so RegistryValue returns null.
            Assert.Null(run.Hkcu(KEYPAD_USER, "Brightness"));
            Assert.Equal("1", run.Hklm(SetDefaultsRuns.KEY_VENDOR, "CheckForUpdatesAutomatically"));
        }

        [Fact]
        public void ARejectedRs232WriteShowsInTheExitCode()
        {
            SetDefaultsRun run = _runs.Rejecting;

            // The exit code holds the RS-232 flag alone, so the touch step reported no failure in
            // this run.
            Assert.Equal(Program.ERROR_UPDATING_RS232, run.ExitCode);
            Assert.Equal("16", run.StateValue("io/config"));     // the config write itself went through
        }

        [Fact]
        public void AMalformedXmlIsLoggedAndTheDefaultsApply()
        {
            SetDefaultsRun run = _runs.Malformed;

            // Exit code 0 even with a malformed XML: the parse failure is only logged, and with IO
            // id 0 the RS-232 step reports no failure.
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Failed to read default settings from DefaultSettings.xml", run.Log);
            Assert.Equal("64", run.Hkcu(KEYPAD_SYSTEM, "Brightness"));
            // Without readable XML, edge swipe gets its default of "0" and update checks get their
            // default of "1".
            Assert.Equal("0", run.Hklm(SetDefaultsRuns.KEY_EDGE_SWIPE, "value"));
            Assert.Equal("1", run.Hklm(SetDefaultsRuns.KEY_VENDOR, "CheckForUpdatesAutomatically"));

            // The older profile of the same type is reloaded; without a built-in port the RS-232
            // config stays as it was.
            Assert.Contains("Touchscreen profile is out of date", run.Log);
            // The loaded version 11 was below the bundled 12, so the same type was reloaded at
            // version 12.
            Assert.Equal("SFST07012", run.StateValue("touch/loaded_version"));
            Assert.Equal("16", run.StateValue("io/config"));
        }
    }
}
