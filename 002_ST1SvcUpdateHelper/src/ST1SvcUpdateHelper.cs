using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace ST1SvcUpdateHelper
{
    public class ST1SvcUpdateHelper : ServiceBase
    {
        private class APP_VER_INFO
        {
            public APP_VER_INFO(Int32 _major, Int32 _minor, Int32 _build, Int32 _priv)
            {
                major = _major;
                minor = _minor;
                build = _build;
                priv = _priv;
            }
            public Int32 major;
            public Int32 minor;
            public Int32 build;
            public Int32 priv;
        }

        private const String UPDATE_URL_BASE = "https://osupdates.example/selvelia/";
        private const String UPDATE_URL_BASE_TEST = "https://osupdates.example/selvelia_test/";
        private const String SIERRA = "Sierra";
        private const String QUECTEL = "Quectel";

        // Cell module types reported by the firmware
        private const ushort CELL_TYPE_NONE = 0;
        private const ushort CELL_TYPE_QUECTEL = 6;
        private const ushort CELL_TYPE_SIERRA = 0x7411;

        // SetupAPI values used to restart the GNSS device
        private const UInt32 DIGCF_PRESENT = 2;
        private const UInt32 DIF_PROPERTYCHANGE = 0x12;

        private Timer timer = null;
        private ManagementEventWatcher watcher = null; // Through testing, the RegistryChangeEventHandler runs one for every significant registry value change to any value in the 'SOFTWARE\DorneBex' registry key...apparently WMI watches the entire key and saves snapshots to determine what, if anything, changed. However, it seems as though it can also fire events when other keys are changed. 
        private String updateUrlBase = UPDATE_URL_BASE;
        private String dorneBexFolder = null;
        private String system32Folder = null;
        private ushort cellType = 0xFFFF;

        // The following are the bit values of updateFlags along with an indication of what device driver(s) they enable or disable.
        private const UInt32 FRONT_CAMERA_ENABLED = 1;
        private const UInt32 BACK_CAMERA_ENABLED = 2; // driver = Intel_ov13858_TGL_H and its camera extension
        private const UInt32 WIFI_ENABLED = 4; // driver = Intel_Netwtw08
        private const UInt32 BLUETOOTH_ENABLED = 8; // driver = Intel_ibtusb
        private const UInt32 LEDS_ENABLED = 0x10; // driver = LED driver
        private const UInt32 CELL_GNSS_ENABLED = 0x20; // if SIERRA, driver = Sierra_*; if QUECTEL, driver = Quectel_*
        // The following combination include all of the above drivers.
        private const UInt32 DEFAULT_UPDATE_FLAGS = 0x3F;
        private UInt32 updateFlags = DEFAULT_UPDATE_FLAGS;

        private bool UpdateAvailable = false; // Read from the 'SOFTWARE\DorneBex' registry hive
        private const long MINIMUM_FREQUENCY_TICKS = 300000000; // 30 seconds minimum frequency
        private const bool DEFAULT_CheckForUpdatesAutomatically = true; 
        private long LastCheckedTicks = 0; // Read from the 'SOFTWARE\DorneBex' registry hive
        private long UpdateFrequencyInTicks = DEFAULT_UpdateFrequencyInTicks; // 7 days (in ticks) Read from the 'SOFTWARE\DorneBex' registry hive
        private const long DEFAULT_UpdateFrequencyInTicks = 6048000000000; 
        private long RetryFrequencyInTicks = DEFAULT_RetryFrequencyInTicks; // 30 minutes (in ticks) Read from the 'SOFTWARE\DorneBex' registry hive
        private const long DEFAULT_RetryFrequencyInTicks = 18000000000; 
        private long RemindFrequencyInTicks = DEFAULT_RemindFrequencyInTicks; // 24 hours (in ticks) Read from the 'SOFTWARE\DorneBex' registry hive
        private const long DEFAULT_RemindFrequencyInTicks = 864000000000; 
        private bool RestartSierraGnssOnBoot; // Read from the 'SOFTWARE\DorneBex' registry hive

        private volatile bool CheckForUpdatesAutomatically = DEFAULT_CheckForUpdatesAutomatically;
        private volatile int RestartSierraGnssDelayMs;
        private const int DEFAULT_RestartSierraGnssDelayMs = 5000;

        public ST1SvcUpdateHelper()
        {
            InitializeComponent();
        }
        protected override void OnStart(string[] args)
        {
            string programw6432 = string.Empty;
            string windows = string.Empty;

            try { programw6432 = Environment.GetEnvironmentVariable("ProgramW6432"); }
            catch { }

            if (string.IsNullOrEmpty(programw6432))
                programw6432 = "c:\\Program Files\\";

            try { windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows); }
            catch { }

            if (string.IsNullOrEmpty(windows))
                windows = @"c:\Windows";

            this.system32Folder = Path.Combine(windows, "System32");
            this.dorneBexFolder = Path.Combine(programw6432, "DorneBex");

            // Get the type of cell we use.  For reset to factory, the CellType variable isn't defined, so the ST1ServiceComm.dll call fails, and we use 0xFFFF.
            if (!Native.GetCellType(ref this.cellType))
                this.cellType = 0xFFFF;

            // The defaults are reset here because the registry read only overrides values that are
            // present and correctly typed.
            this.CheckForUpdatesAutomatically = DEFAULT_CheckForUpdatesAutomatically;
            this.UpdateFrequencyInTicks = DEFAULT_UpdateFrequencyInTicks;
            this.RetryFrequencyInTicks = DEFAULT_RetryFrequencyInTicks;
            this.RemindFrequencyInTicks = DEFAULT_RemindFrequencyInTicks;
            this.UpdateAvailable = false;
            this.LastCheckedTicks = 0;
            this.RestartSierraGnssOnBoot = true;
            this.RestartSierraGnssDelayMs = DEFAULT_RestartSierraGnssDelayMs;

            // Get the updateFlags value from the bios settings
            GetBiosEnables();

            // Watch for registry changes
            try
            {
                // The WQL literal needs doubled backslashes, so the C# source holds four.
                this.watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM RegistryKeyChangeEvent WHERE Hive='HKEY_LOCAL_MACHINE' AND KeyPath='SOFTWARE\\\\DorneBex'"));
                this.watcher.EventArrived += this.RegistryChangeEventHandler;
                this.watcher.Start();
            }
            catch (Exception) { }

            // Read the settings and start the update timer
            this.RegistryChangeEventHandler(null, null);

            // If we're on a Sierra LTE device, restart the GNSS device
            if (this.RestartSierraGnssOnBoot && (CELL_TYPE_SIERRA == this.cellType))
            {
                // The restart runs on its own thread so its sleep doesn't hold up OnStart.
                Thread thread = new Thread(RestartSierraGnssThread);
                thread.Start();
            }
        }

        private void RestartSierraGnssThread()
        {
            try
            {
                // The delay is applied before touching the device. It comes from
                // RestartSierraGnssDelayMs and is capped below 2 minutes when read from the
                // registry.
                Thread.Sleep(this.RestartSierraGnssDelayMs);

                Guid guid = new Guid("4d36e97d-e325-11ce-bfc1-08002be10318");
                IntPtr hDevInfo = Native.SetupDiGetClassDevs(ref guid, null, IntPtr.Zero, DIGCF_PRESENT);
                // -1 is INVALID_HANDLE_VALUE, which SetupDiGetClassDevs returns on failure.
                if ((IntPtr)(-1) == hDevInfo)
                    return;

                IntPtr stringPtr = Marshal.AllocHGlobal(256);
                Native.SP_DEVINFO_DATA info = new Native.SP_DEVINFO_DATA();
                for (UInt32 i = 0; ; i++)
                {
                    // cbSize must hold the structure size before every SetupDiEnumDeviceInfo call,
                    // or the call fails. It is set inside the loop because each call fills in the
                    // structure.
                    info.cbSize = (UInt32)(Marshal.SizeOf(typeof(Native.SP_DEVINFO_DATA)));
                    // A false return marks the end of the device list (or an error). Either way
                    // the loop ends without a reset.
                    if (!Native.SetupDiEnumDeviceInfo(hDevInfo, i, ref info))
                        break;

                    // Check if this is the device we're looking for
                    UInt32 dataType;
                    UInt32 requiredLength;
                    // The description is read into a fixed 256-byte buffer. A longer description
                    // makes the call fail, and that device is skipped.
                    if (!Native.SetupDiGetDeviceRegistryProperty(hDevInfo, ref info, Native.SPDRP_DEVICEDESC, out dataType, stringPtr, 256, out requiredLength))
                        continue;
                    // The match is exact and case-sensitive against the device description string.
                    if (!Marshal.PtrToStringAuto(stringPtr).Equals("Sierra Wireless Gnss Device"))
                        continue;

                    // Reset the device
                    Native.PropertyChangeParameters propChangeParams = new Native.PropertyChangeParameters();
                    // 8 is the size of SP_CLASSINSTALL_HEADER, which is two 32-bit fields.
                    // SetupAPI expects the header's own size here, not the size of the whole
                    // structure.
                    propChangeParams.cbSize = 8;
                    propChangeParams.InstallFunction = DIF_PROPERTYCHANGE;
                    propChangeParams.Scope = Native.Scopes.Global;
                    propChangeParams.StateChange = Native.StateChangeAction.PropChange;
                    // The last argument is the full structure size, while cbSize above holds only
                    // the header size. Both values are required by SetupDiSetClassInstallParams.
                    if (!Native.SetupDiSetClassInstallParams(hDevInfo, ref info, ref propChangeParams, (UInt32)(Marshal.SizeOf(propChangeParams))))
                        break;

                    if (Native.SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, hDevInfo, ref info))
                        break;

                    // Device was found and reset, so we're done
                    break;
                }
                Marshal.FreeHGlobal(stringPtr);

                Native.SetupDiDestroyDeviceInfoList(hDevInfo);
            }
            catch (Exception) { }
        }

        protected override void OnStop()
        {
            if (this.timer != null)
            {
                this.timer.Dispose();
                this.timer = null;
            }

            if (this.watcher != null)
            {
                this.watcher.Stop();
                this.watcher.Dispose();
                this.watcher = null;
            }
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // Logoff or lock stops all checks by disposing the timer. Logon or unlock rebuilds it.
            if (changeDescription.Reason.Equals(SessionChangeReason.SessionLogoff) || changeDescription.Reason.Equals(SessionChangeReason.SessionLock))
            {
                if (this.timer != null) // Don't do updates while user is logged off (or system is locked)
                {
                    this.timer.Dispose();
                    this.timer = null;
                }
            }
            else if (changeDescription.Reason.Equals(SessionChangeReason.SessionLogon) || changeDescription.Reason.Equals(SessionChangeReason.SessionUnlock))
            {
                // The firmware flags are read again before the timer restarts, so the next driver
                // check uses current values.
                GetBiosEnables();
                this.RegistryChangeEventHandler(null, null);
            }
        }
        protected override void OnCustomCommand(int command)
        {
            if (128 == command) // This is from a custom built update tool in order to reset the Last Checked time (in case main service timer is invalidated and needs to be reset.)
                UpdateLastCheckedTicks();

            base.OnCustomCommand(command);
        }

        internal void GetBiosEnables()
        {
            // If the privilege or token can't be obtained, all drivers stay eligible.
            this.updateFlags = DEFAULT_UPDATE_FLAGS; // Default to all possible drivers in case we can't determine what is enabled.

            IntPtr hToken = IntPtr.Zero;
            IntPtr pValueBuffer = IntPtr.Zero;
            Native.TOKEN_PRIVILEGES tp = new Native.TOKEN_PRIVILEGES();

            try
            {
                pValueBuffer = Marshal.AllocHGlobal(3000);

                // Get the token for this process.
                if (Native.OpenProcessToken(Native.GetCurrentProcess(), Native.TOKEN_ADJUST_PRIVILEGES | Native.TOKEN_QUERY, out hToken))
                {
                    // Initialize the token privilege structure.(In case LookupPrivilegeValue fails below...we don't want random data left over in these structures.)
                    tp.PrivilegeCount = 0;
                    tp.Luid.HighPart = 0;
                    tp.Luid.LowPart = 0;
                    tp.Attributes = 0;

                    // Get the LUID for the System Environment privilege.
                    Native.LUID Luid;
                    UInt32 dwRetLen = 0;
                    if (Native.LookupPrivilegeValue(null, Native.SE_SYSTEM_ENVIRONMENT_NAME, out Luid))
                    {
                        Native.TOKEN_PRIVILEGES newTp = new Native.TOKEN_PRIVILEGES();
                        newTp.PrivilegeCount = 1;
                        newTp.Luid = Luid;
                        newTp.Attributes = Native.SE_PRIVILEGE_ENABLED;

                        // Enable the privilege; the previous state is returned in tp.
                        if (Native.AdjustTokenPrivileges(hToken, false, ref newTp, (UInt32)Marshal.SizeOf(tp), out tp, out dwRetLen))
                        {
                            // Check for not all assigned privileges were reported as adjusted.
                            Int32 LastError = Marshal.GetLastWin32Error();
                            if (Native.ERROR_NOT_ALL_ASSIGNED != LastError)
                            {
                                // Privilege enabled to query firmware environment variables.

                                // Clear bits that need to be set from firmware variables.
                                this.updateFlags = 0;

                                // Get 'setup' variable
                                UInt32 cbData = Native.GetFirmwareEnvironmentVariable("Setup", "{A04A27f4-DF00-4D42-B552-39511302113D}", pValueBuffer, 3000);
                                // A return of 0 means the variable couldn't be read. In that case
                                // the matching drivers are treated as enabled.
                                if (cbData > 0)
                                {
                                    // Bluetooth and Leds only have Setup area options
                                    Byte bluetooth = Marshal.ReadByte(pValueBuffer, 233);
                                    Byte leds = Marshal.ReadByte(pValueBuffer, 238);
                                    if (0 != bluetooth)
                                        this.updateFlags |= BLUETOOTH_ENABLED;
                                    if (0 != leds)
                                        this.updateFlags |= LEDS_ENABLED;
                                }
                                else // This was never installed, so enable all described device drivers
                                {
                                    this.updateFlags |= BLUETOOTH_ENABLED;
                                    this.updateFlags |= LEDS_ENABLED;
                                }

                                // Get 'PchSetup' variable
                                cbData = Native.GetFirmwareEnvironmentVariable("PchSetup", "{4570b7f1-ade8-4943-8dc3-406472842384}", pValueBuffer, 3000);
                                if (cbData > 0)
                                {
                                    // Cell, front camera, and WiFi have PchSetup area options
                                    Byte cell = Marshal.ReadByte(pValueBuffer, 43);
                                    Byte frontCamera = Marshal.ReadByte(pValueBuffer, 45);
                                    Byte wifi = Marshal.ReadByte(pValueBuffer, 253);
                                    if (0 != cell)
                                        this.updateFlags |= CELL_GNSS_ENABLED;
                                    if (0 != frontCamera)
                                        this.updateFlags |= FRONT_CAMERA_ENABLED;
                                    if (0 != wifi)
                                        this.updateFlags |= WIFI_ENABLED;
                                }
                                else // This was never installed, so enable all described device drivers
                                {
                                    this.updateFlags |= CELL_GNSS_ENABLED;
                                    this.updateFlags |= FRONT_CAMERA_ENABLED;
                                    this.updateFlags |= WIFI_ENABLED;
                                }

                                // Get 'WinSetup' variable (i.e. back camera option)
                                cbData = Native.GetFirmwareEnvironmentVariable("Setup", "{EC87D643-EBA4-4BB5-A1E5-3F3E36B20DA9}", pValueBuffer, 3000);
                                if (cbData > 0)
                                {
                                    // Back camera option is in an alternate setup region
                                    Byte backCamera = Marshal.ReadByte(pValueBuffer, 88);
                                    if (0 != backCamera)
                                        this.updateFlags |= BACK_CAMERA_ENABLED;
                                }
                                else // This was never installed, so enable all described device drivers
                                {
                                    this.updateFlags |= BACK_CAMERA_ENABLED;
                                }
                            } // else privilege wasn't assigned
                        } // else couldn't enable privilege

                        // Restore the previous privilege state.
                        Native.AdjustTokenPrivileges(hToken, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                    } // else couldn't find privilege
                } // else couldn't get token our process

            } catch (Exception) { }

            // Cleanup runs after the catch so the buffer and token handle are released on every
            // path, including exceptions.
            if (IntPtr.Zero != pValueBuffer)
                Marshal.FreeHGlobal(pValueBuffer);
            if (IntPtr.Zero != hToken)
                Native.CloseHandle(hToken);

            // This is mostly for informational purposes, but also to bypass installing any extra services or device drivers that would fail because the cell type is incorrect.
            try
            {
                System.Diagnostics.Debug.Write("Setup variables saying updateFlags="+this.updateFlags.ToString());
                // After the above code, we know all of the possible drivers that *might* be installed. Write out the flags so that the updates that do not require the ST1SvcAccess service can properly determine if a driver is supposed to be present.
                using (RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DorneBex", true))
                {
                    if (null != localMachineKey)
                    {
                        object key = localMachineKey.GetValue("UpdateFlags");
                        // The value is written only when it is missing or differs. Every write to
                        // SOFTWARE\DorneBex also fires the registry watcher.
                        if (null == key || (!key.Equals(this.updateFlags)))
                            localMachineKey.SetValue("UpdateFlags", this.updateFlags, RegistryValueKind.DWord);

                        localMachineKey.Close();
                    }
                }

            } catch {}
        }

        /// <summary>
        /// Settings are read into locals first and copied to the fields only together, so a partial
        /// read never leaves the fields half-updated. Missing or wrongly typed values fall back to
        /// defaults.
        /// </summary>
        private void RegistryChangeEventHandler(Object sender, EventArrivedEventArgs e)
        {
            try
            {
                bool _CheckForUpdatesAutomatically = DEFAULT_CheckForUpdatesAutomatically;
                long _UpdateFrequencyInTicks = DEFAULT_UpdateFrequencyInTicks;
                long _RetryFrequencyInTicks = DEFAULT_RetryFrequencyInTicks;
                long _RemindFrequencyInTicks = DEFAULT_RemindFrequencyInTicks;
                bool _UpdateAvailable = false;
                long _LastCheckedTicks = 0;

                using (RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DorneBex", false))
                {
                    if (null != localMachineKey)
                    {
                        // UseTestUpdateUrl
                        object key = localMachineKey.GetValue("UseTestUpdateUrl");
                        // Only a nonzero REG_DWORD switches to the test URL. Nothing here switches
                        // back, so the test base stays in effect until the service restarts.
                        if (null != key && key.GetType() == typeof(Int32) && 0 != (Int32)key)
                        {
                            this.updateUrlBase = UPDATE_URL_BASE_TEST;
                        }

                        // CheckForUpdatesAutomatically
                        key = localMachineKey.GetValue("CheckForUpdatesAutomatically");
                        if (null != key && key.GetType() == typeof(Int32) && 0 == (Int32)key)
                        {
                            _CheckForUpdatesAutomatically = false;
                        }

                        // UpdateFrequencyInTicks
                        key = localMachineKey.GetValue("UpdateFrequencyInTicks");
                        if (null != key && key.GetType() == typeof(Int64))
                        {
                            _UpdateFrequencyInTicks = (Int64)key;
                            // Frequencies are in 100-ns ticks. The floor of 300000000 ticks is 30
                            // seconds, and smaller stored values are raised to it.
                            if (_UpdateFrequencyInTicks < MINIMUM_FREQUENCY_TICKS)
                                _UpdateFrequencyInTicks = MINIMUM_FREQUENCY_TICKS;
                        }

                        // RetryFrequencyInTicks
                        key = localMachineKey.GetValue("RetryFrequencyInTicks");
                        if (null != key && key.GetType() == typeof(Int64))
                        {
                            _RetryFrequencyInTicks = (Int64)key;
                            if (_RetryFrequencyInTicks < MINIMUM_FREQUENCY_TICKS)
                                _RetryFrequencyInTicks = MINIMUM_FREQUENCY_TICKS;
                        }

                        // RemindFrequencyInTicks
                        key = localMachineKey.GetValue("RemindFrequencyInTicks");
                        if (null != key && key.GetType() == typeof(Int64))
                        {
                            _RemindFrequencyInTicks = (Int64)key;
                            if (_RemindFrequencyInTicks < MINIMUM_FREQUENCY_TICKS)
                                _RemindFrequencyInTicks = MINIMUM_FREQUENCY_TICKS;
                        }

                        // UpdateAvailable
                        key = localMachineKey.GetValue("UpdateAvailable");
                        if (null != key && key.GetType() == typeof(Int32) && 0 != (Int32)key)
                            _UpdateAvailable = true;

                        // LastCheckedTicks
                        key = localMachineKey.GetValue("LastCheckedTicks");
                        if (null != key && key.GetType() == typeof(Int64))
                            _LastCheckedTicks = (Int64)key;

                        // RestartSierraGnssOnBoot
                        key = localMachineKey.GetValue("RestartSierraGnssOnBoot");
                        // RestartSierraGnssOnBoot is only ever cleared here. It matters only for
                        // the check in OnStart, which runs after this first read.
                        if (null != key && key.GetType() == typeof(Int32) && 0 == (Int32)key)
                            this.RestartSierraGnssOnBoot = false;

                        // RestartSierraGnssDelayMs
                        key = localMachineKey.GetValue("RestartSierraGnssDelayMs");
                        if (null != key && key.GetType() == typeof(Int32))
                        {
                            Int32 ms = (Int32)key;
                            // The cap is 2 × 60 × 1000 = 120000 ms. Values of 120000 or more are
                            // ignored and the previous delay is kept. Negative values pass this
                            // test.
                            if (ms < (2 * 60 * 1000)) // Must be a realistic value (because we block the Thread.Sleep and also service shutdown will wait this long before killing the process (2 min is the system timeout.)
                                this.RestartSierraGnssDelayMs = ms;
                        }

                        localMachineKey.Close();
                    }
                }

                // Restart the timer when called directly (sender is null) or when any of the settings changed
                if (null == sender || _CheckForUpdatesAutomatically != this.CheckForUpdatesAutomatically || _UpdateFrequencyInTicks != this.UpdateFrequencyInTicks ||
                    _RetryFrequencyInTicks != this.RetryFrequencyInTicks || _RemindFrequencyInTicks != this.RemindFrequencyInTicks || _UpdateAvailable != this.UpdateAvailable ||
                    _LastCheckedTicks != this.LastCheckedTicks)
                {
                    this.CheckForUpdatesAutomatically = _CheckForUpdatesAutomatically;
                    this.UpdateFrequencyInTicks = _UpdateFrequencyInTicks;
                    this.RetryFrequencyInTicks = _RetryFrequencyInTicks;
                    this.RemindFrequencyInTicks = _RemindFrequencyInTicks;
                    this.UpdateAvailable = _UpdateAvailable;
                    this.LastCheckedTicks = _LastCheckedTicks;

                    // Set the Last Checked Ticks to the current time if it is zero.  This ensures that new installs don't get an update check right at startup.
                    if (0 == this.LastCheckedTicks)
                        UpdateLastCheckedTicks();

                    // Kill current timer
                    if (this.timer != null)
                    {
                        this.timer.Dispose();
                        this.timer = null;
                    }

                    // Start new timer for the delayed poll for udpates if Automatic Updates are enabled
                    if (this.CheckForUpdatesAutomatically == true)
                    {
                        TimeSpan startDelay = new TimeSpan(0,0,5);
                        // With an update already pending, the first tick comes after 5 seconds so
                        // the user is reminded soon. Otherwise the wait is whatever remains of the
                        // interval. Example: checked 2 days ago with a 7-day frequency, the start
                        // delay is 5 days.
                        if (!this.UpdateAvailable)
                        {
                            long tickCurrent = DateTime.UtcNow.Ticks;
                            long tickUpdate = this.LastCheckedTicks + this.UpdateFrequencyInTicks;
                            // If the interval has already run out, the 5-second default is kept so
                            // the overdue check happens almost at once.
                            if (tickUpdate > tickCurrent)
                                startDelay = new TimeSpan(tickUpdate - tickCurrent);
                        }
                        // The period is the update frequency. The callback later replaces both the
                        // due time and the period with the retry, remind or frequency values.
                        this.timer = new Timer(new TimerCallback(CheckForUpdatesTimerCallback), null, startDelay, new TimeSpan(this.UpdateFrequencyInTicks)); // This timer will fire at the 'startDelay' and repeat every 7 days (by default)
                    }
                }
            }
            catch (Exception) { }
        }

        private void CheckForUpdatesTimerCallback(Object state)
        {
            if (this.CheckForUpdatesAutomatically != true)
                return;

            if (true == this.UpdateAvailable)
            {
                NotifyUserOfUpdate();
                return;
            }

            bool bOk, bUpdateNeeded;

            // Check for Early Updates (i.e. changing or updating critical stuff before installing other stuff such as new images or drivers)
            bOk = CheckForUpdates(true, out bUpdateNeeded);

            // Check for normal Updates only if Early Updates are successful and not needed
            if (true == bOk && false == bUpdateNeeded)
                bOk = CheckForUpdates(false, out bUpdateNeeded);

            // An update found through a failed check is not recorded. Only bOk decides between
            // recording the result and retrying.
            if (bOk) // Successfully checked for updates; no further checks are needed
            {
                if (bUpdateNeeded) // Found Update
                {
                    // Store 'UpdateAvailable' in the 'SOFTWARE\DorneBex' registry key
                    this.UpdateAvailable = true;
                    try
                    {
                        using (RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DorneBex", true))
                        {
                            if (null != localMachineKey)
                            {
                                // The value goes into the registry as a DWORD. The change fires
                                // the watcher, which sees UpdateAvailable now true and rebuilds
                                // the timer with the 5-second start.
                                localMachineKey.SetValue("UpdateAvailable", this.UpdateAvailable, RegistryValueKind.DWord);
                                localMachineKey.Close();
                            }
                        }
                    }
                    catch (Exception) { }

                    // Notify user of found Update
                    NotifyUserOfUpdate();
                    return;
                }

                // This also resets the timer to the full update frequency, so the next check is
                // one frequency from now.
                UpdateLastCheckedTicks();
                return;
            }

            // Failed checking for Updates; try again in period specified in 'RetryFrequencyInTicks' where the default is 30 minutes
            TimeSpan retryTime = new TimeSpan(this.RetryFrequencyInTicks);
            this.timer?.Change(retryTime, retryTime); // a lock or logoff during the check has disposed it
        }

        private void UpdateLastCheckedTicks()
        {
            // Reset the timer to the normal Update Check Frequency
            if (null != this.timer)
            {
                TimeSpan updateTime = new TimeSpan(this.UpdateFrequencyInTicks);
                this.timer.Change(updateTime, updateTime);
            }

            // Update the Last Checked time for the Client to validate this timer is working; this is stored in the registry
            this.LastCheckedTicks = DateTime.UtcNow.Ticks;
            try
            {
                using (RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DorneBex", true))
                {
                    if (null != localMachineKey)
                    {
                        // This is stored as a QWORD, and the reader accepts only Int64 values.
                        localMachineKey.SetValue("LastCheckedTicks", this.LastCheckedTicks, RegistryValueKind.QWord);
                        localMachineKey.Close();
                    }
                }
            }
            catch (Exception) { }
        }

        private void NotifyUserOfUpdate()
        {
            // Reset remind us time
            TimeSpan remindTime = new TimeSpan(this.RemindFrequencyInTicks);
            // The remind interval replaces the current schedule whether or not a notification is
            // shown below. A lock or logoff during the check has disposed the timer.
            this.timer?.Change(remindTime, remindTime);

            // Check to make sure updates aren't already in progress
            bool bUpdatesInProgress = false;
            try
            {
                using (RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DorneBex\\UpdatesInProgress", false))
                {
                    if (null != localMachineKey)
                    {
                        Object key = localMachineKey.GetValue("UpdatesInProgress");
                        localMachineKey.Close();
                        // Only a nonzero REG_DWORD under the UpdatesInProgress subkey suppresses
                        // the notification.
                        if (null != key && key.GetType() == typeof(Int32) && 0 != (Int32)key)
                            bUpdatesInProgress = true;
                    }
                }
            }
            catch (Exception) { }

            // Notify the active session
            if (false == bUpdatesInProgress)
            {
                // The notification goes to the physical console session, not to any remote
                // sessions.
                Impersonation.ExecuteAppAsLoggedOnUser(Native.WTSGetActiveConsoleSessionId());
            }
        }

        private bool CheckForUpdates(bool bEarlyUpdates, out bool bUpdateNeeded)
        {
            bUpdateNeeded = false;
            try
            {
                // Backup files left over from an interrupted update mean an update is needed
                String[] first_full_filenames = {Path.Combine(this.dorneBexFolder, "ST1AppDeviceSettings.exe.bak"), Path.Combine(this.system32Folder, "ST1DllInfo.dll.bak"), Path.Combine(this.system32Folder, "ST1DllTouchscreen.dll.bak")};
                foreach (String filename in first_full_filenames)
                {
                    if (File.Exists(filename))
                    {
                        bUpdateNeeded = true;
                        return true; // Successfully checked that an update is needed
                    }
                }

                // Audio fix: an update is needed while the inbox High Definition Audio bus driver is running
                if (!bEarlyUpdates) // Skip this update check in the early phase
                {
                    try
                    {
                        ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_SystemDriver");
                        ManagementObjectCollection collection = searcher.Get();
                        foreach (ManagementObject driver in collection)
                        {
                            try
                            {
                                // All three must match: the service name, the exact display name,
                                // and Started being true.
                                if (((string)driver["Name"]).Equals("HDAudBus")
                                    && ((string)driver["DisplayName"]).Equals("Microsoft UAA Bus Driver for High Definition Audio")
                                    && Convert.ToBoolean(driver["Started"]))
                                {
                                    bUpdateNeeded = true;
                                    driver.Dispose();
                                    collection.Dispose();
                                    searcher.Dispose();
                                    return true; // Successfully checked that audio fix is needed
                                }
                            }
                            catch { }
                            driver.Dispose();
                        }
                        collection.Dispose();
                        searcher.Dispose();
                    }
                    catch (Exception) { }
                }

                XmlDocument xmlDoc = new XmlDocument();

                // Load the update info for this phase
                if (bEarlyUpdates)
                {
                    xmlDoc.Load(this.updateUrlBase + "ST1AppDeviceSettings.xml"); // Load device settings update info
                }
                else
                {
                    xmlDoc.Load(this.updateUrlBase + "ST1update.xml"); // Load all required update info for all other updates
                    bool bDriverUpdateNeeded = false;
                    // A failed driver check makes the whole normal-phase check fail, even if other
                    // entries could have been tested.
                    if (!CheckForUpdates_Drivers(xmlDoc, out bDriverUpdateNeeded)) // Compare installed drivers with those in the update info
                        return false;
                    if (bDriverUpdateNeeded)
                    {
                        bUpdateNeeded = true;
                        return true; // Successfully checked that driver updates are needed
                    }
                }
                XmlNodeList udpateInfo = xmlDoc.SelectNodes("root/data");
                foreach (XmlNode xmlNode in udpateInfo)
                {
                    // The method returns as soon as an entry needs an update, so later entries are
                    // never examined in that pass.
                    bUpdateNeeded = false;
                    String name = xmlNode.Attributes["name"].Value;
                    String type = xmlNode.Attributes["type"].Value;
                    if (type.Equals("app") || type.Equals("dll") || type.Equals("service"))
                    {
                        String filename = xmlNode.SelectSingleNode("path").InnerText;
                        String[] ver = xmlNode.SelectSingleNode("ver").InnerText.Split('.');
                        // The version must have at least four dot-separated integers. Fewer parts
                        // or a non-number throws, and the outer catch turns that into a failed
                        // check.
                        APP_VER_INFO vi = new APP_VER_INFO(int.Parse(ver[0]), int.Parse(ver[1]), int.Parse(ver[2]), int.Parse(ver[3]));
                        // CompareFileVersions returns -2 for a missing file and -3 for an
                        // unreadable one. Both are below zero, so a missing or unreadable file
                        // counts as needing an update.
                        if (0 > CompareFileVersions(filename, vi))
                        {
                            bUpdateNeeded = true;
                            return true; // Successfully checked that UI updates are needed
                        }
                    }
                    else if (type.Equals("file"))
                    {
                        bool _bUpdateNeeded = false;
                        this.ProcessUpdateToFile(xmlNode, out _bUpdateNeeded);
                        if (_bUpdateNeeded)
                        {
                            bUpdateNeeded = true;
                            return true; // Successfully checked that a file update is needed
                        }
                    }
                    else if (type.Equals("registry") || type.Equals("command"))
                    {
                        // Check whether the registry value already has the desired value
                        bool _bUpdateNeeded = false;
                        try
                        {
                            // A false return means the registry entry couldn't be tested, and that
                            // fails the whole check.
                            if (this.CheckForUpdates_CheckRegistry(xmlNode, out _bUpdateNeeded))
                            {
                                if (_bUpdateNeeded)
                                {
                                    bUpdateNeeded = true;
                                    return true; // Successfully checked that description is registry item that needs to be updated
                                }
                            }
                            else
                                return false; // Failed to find out if this is needed
                        }
                        catch (Exception) { return false; }
                    }
                    else if (type.Equals("ec"))
                    {
                        // Use our custom api to get the EC version of the running system
                        String[] ver = xmlNode.SelectSingleNode("version").InnerText.Split('.');
                        Int32 fileECMajorVersion, fileECMinorVersion;
                        // An EC version needs exactly two integer parts, for example "3.18".
                        // Anything else fails the check.
                        if (ver.Length != 2 || !int.TryParse(ver[0], out fileECMajorVersion) || !int.TryParse(ver[1], out fileECMinorVersion))
                            return false;

                        Int32 ECMajorVersion = -1, ECMinorVersion = -1;
                        UInt16 systemECVersion;
                        if (Native.GetEcVersion(out systemECVersion))
                        {
                            // The high byte is the major version and the low byte the minor.
                            // 0x0312 gives major 3, minor 18. If the version can't be read, both
                            // stay -1, so any valid available version counts as newer.
                            ECMajorVersion = systemECVersion >> 8;
                            ECMinorVersion = systemECVersion & 0xff;
                        }

                        // An update is needed if the available EC version is newer than the system's EC version.
                        if (fileECMajorVersion > ECMajorVersion || (fileECMajorVersion == ECMajorVersion && fileECMinorVersion > ECMinorVersion))
                        {
                            bUpdateNeeded = true;
                            return true; // Successfully checked that an EC update is needed
                        }
                    }
                    else if (type.Equals("installer"))
                    {
                        // Obtain the installer XML properties
                        XmlNode only_if_present = xmlNode.SelectSingleNode("only_if_present");
                        XmlNode wow6432node = xmlNode.SelectSingleNode("wow6432node");
                        String update_display_name = xmlNode.SelectSingleNode("display_name").InnerText;
                        String update_display_version = xmlNode.SelectSingleNode("display_version").InnerText;
                        String found_display_version = ""; // i.e. current installed version

                        // Find the installed version in the uninstall keys
                        String UninstallKeyStr;
                        // The presence of a wow6432node element selects the 32-bit uninstall key.
                        // Its content doesn't matter.
                        if (null != wow6432node)
                            UninstallKeyStr = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                        else
                            UninstallKeyStr = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                        using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(UninstallKeyStr, false))
                        {
                            if (null != uninstallKey)
                            {
                                String[] subkeynames = uninstallKey.GetSubKeyNames();
                                foreach (String subkeyname in subkeynames)
                                {
                                    using (RegistryKey subkey = uninstallKey.OpenSubKey(subkeyname))
                                    {
                                        if (null != subkey)
                                        {
                                            object value = subkey.GetValue("DisplayName");
                                            if (null != value && value.GetType() == typeof(string) && update_display_name.Equals((string)value))
                                            {
                                                value = subkey.GetValue("DisplayVersion");
                                                if (null != value && value.GetType() == typeof(string))
                                                {
                                                    found_display_version = (string)value;
                                                }
                                                // Only the first matching DisplayName is used. If it
                                                // has no string DisplayVersion, the application is
                                                // treated as not installed.
                                                break;  // Only one installer item is expected
                                            }
                                        }
                                    }
                                }
                            }

                            bool bInstallerUpdateNeeded = false;
                            if (found_display_version.Equals(""))// If the target application is not installed
                            {
                                // With only_if_present set, a missing application is never
                                // reported. Without it, a missing application needs an install.
                                if (null == only_if_present) // Only install if required (as opposed to only if previously installed)
                                    bInstallerUpdateNeeded = true; // Successfully checked that this is an applicable target
                            }
                            else // The target application is installed, so check if is an old (requires update) version
                            {
                                // Compare the application version separated into their sections
                                String[] found_display_version_sections = found_display_version.Split('.');
                                String[] update_display_version_sections = update_display_version.Split('.');
                                if (found_display_version_sections.Length == update_display_version_sections.Length && found_display_version_sections.Length >= 1)
                                {
                                    for (Int32 i = 0; i < found_display_version_sections.Length; i++)
                                    {
                                        Int32 found, update;
                                        if (Int32.TryParse(found_display_version_sections[i], out found) && Int32.TryParse(update_display_version_sections[i], out update))
                                        {
                                            // The first unequal numeric part decides. "1.10.0"
                                            // against "1.9.5" is not an update, because 10 > 9.
                                            if (update > found) // Installed app version is lower than update version, so update is needed
                                            {
                                                bInstallerUpdateNeeded = true;
                                                break;
                                            }
                                            else if (update < found) // Installed app version is higher than update version, so update is not needed
                                            {
                                                break;
                                            }
                                            // Note: No action on integer version sections matching
                                        }
                                        else // A version section that isn't a number is reported as requiring an update
                                        {
                                            bInstallerUpdateNeeded = true;
                                            break;
                                        }
                                    }
                                }
                                else // Differently formatted versions are reported as requiring an update
                                {
                                    bInstallerUpdateNeeded = true;
                                }
                            }

                            if (bInstallerUpdateNeeded)
                            {
                                bUpdateNeeded = true;
                                return true; // Successfully checked that description is an installer that needs to be updated
                            }
                        }
                    }
                } // End of udpateInfo enumeration

                {
                    // Get the computer model and the BIOS version, and see what updates are needed.
                    if (!bEarlyUpdates)
                    {
                        xmlDoc = new XmlDocument();
                        // This is the fallback model name if WMI returns no instance. Spaces are
                        // removed before the model is used in a file name.
                        String model = "MesaPro";

                        // Get the model string
                        try
                        {
                            ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
                            ManagementObjectCollection moc = mc.GetInstances();
                            foreach (ManagementObject mo in moc)
                            {
                                model = mo["Model"].ToString();
                                mo.Dispose();
                                break;
                            }
                            moc.Dispose();
                            mc.Dispose();
                        }
                        catch (Exception) {return false;} // Can't identify the model; can't continue checking udpates
                        model = model.Replace(" ", "");

                        String systemBiosVersion = "0.0";
                        // Get system's BIOS version
                        try
                        {
                            ManagementClass managementClass = new ManagementClass("Win32_BIOS");
                            ManagementObjectCollection managementObjectCollection = managementClass.GetInstances();
                            foreach (ManagementObject managementObject in managementObjectCollection)
                            {
                                systemBiosVersion = managementObject["SMBIOSBIOSVersion"].ToString();
                                managementObject.Dispose();
                                break;
                            }
                            managementObjectCollection.Dispose();
                            managementClass.Dispose();
                        }
                        catch (Exception) { return false;} // Can't identify the system BIOS version; can't continue checking updates
                        String[] systemBiosVersionArray = systemBiosVersion.Split('.');
                        Int32 systemBiosMajorVersion = -1, systemBiosMinorVersion = -1;
                        // Major and minor come from the first two dot parts. Example: "2.07" gives
                        // 2 and 7.
                        if (systemBiosVersionArray.Length >= 2 && Int32.TryParse(systemBiosVersionArray[0], out systemBiosMajorVersion))
                        {
                            Int32 parsedMinor;
                            if (Int32.TryParse(systemBiosVersionArray[1], out parsedMinor))
                            {
                                systemBiosMinorVersion = parsedMinor;
                            } else // Old BIOS version numbers are of the format 2.03.19AUG2010, so we need to strip off the 'AUG2010' part and convert to int value 19 (as an example)
                            {
                                string parsedSystemBiosMinorVersion = systemBiosVersionArray[1];
                                // When the minor part isn't a plain number, the leading digits are
                                // kept. "07A" gives 7, and a part with no leading digits fails the
                                // check.
                                for (int i=0; i<parsedSystemBiosMinorVersion.Length; i++)
                                {
                                    if ('0' > parsedSystemBiosMinorVersion[i] || '9' < parsedSystemBiosMinorVersion[i])
                                    {
                                        parsedSystemBiosMinorVersion = parsedSystemBiosMinorVersion.Substring(0, i);
                                        break;
                                    }
                                }
                                if (Int32.TryParse(parsedSystemBiosMinorVersion, out parsedMinor))
                                {
                                    systemBiosMinorVersion = parsedMinor;
                                }
                                else
                                {
                                    return false; // Can't parse the system BIOS version; can't continue checking updates
                                }
                            }
                        }

                        if (systemBiosMajorVersion < 0 || systemBiosMinorVersion < 0)
                        {
                            return false; // Can't determined the system BIOS version; can't continue checking updates
                        }

                        if (!model.Equals("SELVELIA-OS-Build")) // BIOS updates are not checked for the OS build tool model
                        {
                            xmlDoc.Load(this.updateUrlBase + model + "_BIOS.xml"); // Load BIOS update info for the model of the system
                            XmlNodeList biosUpdateInfo = xmlDoc.SelectNodes("root/data");
                            {
                                foreach (XmlNode xmlNode in biosUpdateInfo)
                                {
                                    String type = xmlNode.Attributes["type"].Value;
                                    String name = xmlNode.Attributes["name"].Value;
                                    if (type.Equals("bios"))
                                    {
                                        {
                                            Int32 majorVersion = -1, minorVersion = -1;
                                            Int32 parsedMajor, parsedMinor;
                                            String[] versions = xmlNode.SelectSingleNode("version").InnerText.Split('.');
                                            // Exactly two integer parts are required. Anything
                                            // else returns false rather than skipping the entry.
                                            if (versions.Length == 2 && Int32.TryParse(versions[0], out parsedMajor) && Int32.TryParse(versions[1], out parsedMinor))
                                            {
                                                majorVersion = parsedMajor;
                                                minorVersion = parsedMinor;
                                            }
                                            if (majorVersion < 0 || minorVersion < 0)
                                            {
                                                return false; // Can't get the version
                                            }
                                            else
                                            {
                                                // A newer BIOS is offered unless a prerequisite
                                                // exists that the installed BIOS doesn't meet. An
                                                // unmet prerequisite skips only this entry, and the
                                                // loop goes on to the next.
                                                if (majorVersion > systemBiosMajorVersion || (majorVersion == systemBiosMajorVersion && minorVersion > systemBiosMinorVersion))
                                                {
                                                    // BIOS update is newer, but it may require a prerequisite BIOS version
                                                    XmlNode prerequisiteNode = xmlNode.SelectSingleNode("prerequisite_version");
                                                    if (null != prerequisiteNode)
                                                    {
                                                        Int32 majorPrereqVersion = -1, minorPreqVersion = -1;
                                                        versions = prerequisiteNode.InnerText.Split('.');
                                                        if (versions.Length == 2 && Int32.TryParse(versions[0], out parsedMajor) && Int32.TryParse(versions[1], out parsedMinor))
                                                        {
                                                            majorPrereqVersion = parsedMajor;
                                                            minorPreqVersion = parsedMinor;
                                                        }
                                                        if (majorPrereqVersion < 0 || minorPreqVersion < 0)
                                                        {
                                                            return false; // Can't get the prereq version
                                                        }
                                                        // Example: with prerequisite 2.5 and an installed
                                                        // BIOS of 2.3, the entry is skipped. An installed
                                                        // BIOS of 2.5 or later qualifies.
                                                        if (systemBiosMajorVersion < majorPrereqVersion || (systemBiosMajorVersion == majorPrereqVersion && systemBiosMinorVersion < minorPreqVersion))
                                                        {
                                                            // Current BIOS is below the prerequisite, so this BIOS update doesn't apply
                                                            continue;
                                                        }
                                                    }
                                                    bUpdateNeeded = true;
                                                    return true; // Successfully checked that this requires a BIOS update
                                                }
                                            }
                                        }
                                    }
                                } 
                            }
                        } // End BIOS check

                        // Determine if the OS image need to be updated
                        {
                            xmlDoc = new XmlDocument();
                            String imageFilePrefix = "MesaPro";
                            try
                            {
                                using (RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DorneBex", false))
                                {
                                    if (null != localMachineKey)
                                    {
                                        Object key = localMachineKey.GetValue("OSType");
                                        if (null != key && key.GetType() == typeof(string))
                                        {
                                            imageFilePrefix = (string)key;
                                        }
                                    }
                                }
                            }
                            catch { }
                            imageFilePrefix = imageFilePrefix.Replace(" ", "");
                            try
                            {
                                xmlDoc.Load(this.updateUrlBase + imageFilePrefix + "_OS.xml"); // Load OS image update info for the OS type of the system
                            }
                            catch (System.Net.WebException)
                            {
                                xmlDoc.Load(this.updateUrlBase + "MesaPro_OS.xml"); // Attempt to load generic OS image update info 
                            }
                            XmlNodeList imageInfo = xmlDoc.SelectNodes("root/data");
                            {
                                foreach (XmlNode xmlNode in imageInfo)
                                {
                                    String type = xmlNode.Attributes["type"].Value;
                                    String name = xmlNode.Attributes["name"].Value;
                                    if (type.Equals("file"))
                                    {
                                        bool _bUpdateNeeded;
                                        this.ProcessUpdateToFile(xmlNode, out _bUpdateNeeded);
                                        if (_bUpdateNeeded)
                                        {
                                            bUpdateNeeded = true;
                                            return true; // Successfully checked that OS Image update is needed
                                        }
                                    }
                                }
                            }
                        }
                    } // End udpate check not in prelim updates

                }
            }
            catch (Exception) { return false; }

            // This line is reached only when every phase finished without finding an update.
            return true; // Successfully checked that no updates are needed
        }

        private void ProcessUpdateToFile(XmlNode xmlNode, out bool bUpdateNeeded)
        {
            bUpdateNeeded = false;
            String name = xmlNode.Attributes["name"].Value;
            String directory = xmlNode.SelectSingleNode("directory").InnerText;
            String fileName = xmlNode.SelectSingleNode("file_name").InnerText;
            String searchPattern = xmlNode.SelectSingleNode("search_pattern").InnerText; // Helps to determine if any other images besides one with the name of the current file name exists at the defined location
            XmlNode oldFileNameNode = xmlNode.SelectSingleNode("old_file_name");
            // An update is reported only when the named file is absent from the directory. An
            // existing file is always taken as up to date, whatever its contents.
            if (false == File.Exists(Path.Combine(directory, fileName))) // Verification that the desired update doesn't exist
            {
                if (Directory.Exists(directory))
                {
                    IEnumerable<String> files = Directory.EnumerateFiles(directory, searchPattern);
                    int count = 0;
                    if (null != oldFileNameNode && File.Exists(Path.Combine(directory, oldFileNameNode.InnerText)))
                        count++;
                    foreach (String file in files)
                        count++;
                }

                bUpdateNeeded = true;
            }
        }

        private bool CheckForUpdates_Drivers(XmlDocument xmlDoc, out bool bDriverUpdateNeeded)
        {
            bDriverUpdateNeeded = false;
            String windows = string.Empty;

            try { windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows); }
            catch { }

            if (string.IsNullOrEmpty(windows))
                windows = @"c:\Windows";

            XmlNodeList driverUpdateInfo;
            try
            {
                // Only the direct data children of the root whose type attribute is 'driver' are
                // selected. The same node list is changed in place by the passes below.
                driverUpdateInfo = xmlDoc.DocumentElement.SelectNodes("data[@type='driver']");
            }
            catch (Exception) { return false; }

            try
            {
                foreach (XmlNode xmlNode in driverUpdateInfo)
                {
                    XmlNode up_to_date_node = xmlNode.SelectSingleNode("up_to_date");
                    if (null != up_to_date_node && up_to_date_node.InnerText.Equals("true"))
                        continue;

                    XmlNode class_guid_node = xmlNode.SelectSingleNode("class_guid");
                    XmlNode hardware_id_node = xmlNode.SelectSingleNode("hardware_id");
                    XmlNode ver_compare_string_node = xmlNode.SelectSingleNode("ver_compare_string");
                    String device_name = xmlNode.SelectSingleNode("device_name").InnerText;

                    if (null != class_guid_node && null != hardware_id_node && null != ver_compare_string_node)
                    {
                        String driver_name = xmlNode.Attributes["name"].Value;

                        // Check for drivers that are not supposed to be installed
                        if (driver_name.Equals("Intel_ov13858_TGL_H") && (0 == (this.updateFlags & BACK_CAMERA_ENABLED)))
                            continue;
                        if (driver_name.Equals("Juniper_ov13858_extension") && (0 == (this.updateFlags & BACK_CAMERA_ENABLED)))
                            continue;
                        if (driver_name.Equals("Intel_Netwtw08") && (0 == (this.updateFlags & WIFI_ENABLED)))
                            continue;
                        if (driver_name.Equals("Intel_ibtusb") && (0 == (this.updateFlags & BLUETOOTH_ENABLED)))
                            continue;
                        if (driver_name.Equals("Juniper_ST1DrvLED") && (0 == (this.updateFlags & LEDS_ENABLED)))
                            continue;
                        // Driver entries for hardware that is switched off in firmware are skipped
                        // in this pass. They are not marked up to date, so they still count later
                        // unless the INF scan marks them.
                        if (driver_name.Equals("Sierra_swsd007411iJuniper") && (0 == (this.updateFlags & CELL_GNSS_ENABLED)))
                            continue;
                        if (driver_name.Equals("Quectel_qcfilter") && (0 == (this.updateFlags & CELL_GNSS_ENABLED)))
                            continue;
                        if (driver_name.Equals("Quectel_qcmdm") && (0 == (this.updateFlags & CELL_GNSS_ENABLED)))
                            continue;
                        if (driver_name.Equals("Quectel_qcser") && (0 == (this.updateFlags & CELL_GNSS_ENABLED)))
                            continue;
                        if (driver_name.Equals("Quectel_QuectelGNSSSensor") && (0 == (this.updateFlags & CELL_GNSS_ENABLED)))
                            continue;

                        using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\" + class_guid_node.InnerText, false))
                        {
                            if (null != subKey)
                            {
                                String[] subKeyNames = subKey.GetSubKeyNames();
                                foreach (String subKeyName in subKeyNames)
                                {
                                    try
                                    {
                                        // The "Properties" subkey under a device class key is not
                                        // a device instance, so it holds no MatchingDeviceId.
                                        if (subKeyName.Equals("Properties"))
                                            continue;

                                        using (RegistryKey deviceKey = subKey.OpenSubKey(subKeyName))
                                        {
                                            if (null != deviceKey)
                                            {
                                                Object key = deviceKey.GetValue("MatchingDeviceId");
                                                // The match is a case-insensitive substring test. A
                                                // short hardware_id in the XML can therefore match
                                                // several devices, and the first match decides.
                                                if (null != key && key.GetType() == typeof(string) && key.ToString().IndexOf(hardware_id_node.InnerText, StringComparison.OrdinalIgnoreCase) >= 0)
                                                {
                                                    // This is the driver info we might update
                                                    String driverDate = "";
                                                    String driverVersion = "";
                                                    key = deviceKey.GetValue("DriverDate");
                                                    if (null != key && key.GetType() == typeof(string))
                                                    {
                                                        driverDate = key.ToString();
                                                    }
                                                    key = deviceKey.GetValue("DriverVersion");
                                                    if (null != key && key.GetType() == typeof(string))
                                                    {
                                                        driverVersion = key.ToString();
                                                    }
                                                    if (driverDate.Equals("") || driverVersion.Equals(""))
                                                        break;

                                                    // DriverDate is formatted: 1-12-2018
                                                    // DriverVersion is formatted: 22.10.0.5
                                                    String[] driverDateArr = driverDate.Split('-');
                                                    String[] driverVersionArr = driverVersion.Split('.');
                                                    if (3 != driverDateArr.Length || 4 != driverVersionArr.Length)
                                                        break; // Hand off to the client

                                                    // ver_compare_string_node is formatted: DriverVer = 08/21/2015,22.10.0.5 ; or DriverVer=07/27/2016,21.40.3.5;NDIS 6.30
                                                    String verStr = ver_compare_string_node.InnerText;
                                                    int verStart = verStr.IndexOf("DriverVer", StringComparison.OrdinalIgnoreCase);
                                                    if (verStart < 0)
                                                        break; // Hand off to the client
                                                    verStart = verStr.IndexOf('=', verStart);
                                                    if (verStart < 0)
                                                        break; // Hand off to the client
                                                    verStart++; // Moves past '='
                                                    int verEnd = verStr.Length;
                                                    int sepIndex = verStr.IndexOf('\\', verStart);
                                                    if (sepIndex > 0 && sepIndex < verEnd)
                                                        verEnd = sepIndex;
                                                    sepIndex = verStr.IndexOf(';', verStart);
                                                    if (sepIndex > 0 && sepIndex < verEnd)
                                                        verEnd = sepIndex;

                                                    // The version info is formatted: 10/30/2018, 20.10.6.1
                                                    String[] verInfoArr = verStr.Substring(verStart, verEnd - verStart).Trim().Split('/', ',', '.');
                                                    if (7 != verInfoArr.Length)
                                                        break; // Hand off to the client

                                                    // Convert to integers
                                                    int[] compareVersion = new int[7];
                                                    int[] infoVersion = new int[7];
                                                    try
                                                    {
                                                        compareVersion[0] = Int32.Parse(driverDateArr[2]);
                                                        compareVersion[1] = Int32.Parse(driverDateArr[0]);
                                                        compareVersion[2] = Int32.Parse(driverDateArr[1]);
                                                        compareVersion[3] = Int32.Parse(driverVersionArr[0]);
                                                        compareVersion[4] = Int32.Parse(driverVersionArr[1]);
                                                        compareVersion[5] = Int32.Parse(driverVersionArr[2]);
                                                        compareVersion[6] = Int32.Parse(driverVersionArr[3]);

                                                        // The update's date arrives as month/day/year, so
                                                        // index 2 (the year) goes first. "08/21/2015"
                                                        // becomes 2015, 8, 21.
                                                        infoVersion[0] = Int32.Parse(verInfoArr[2]);
                                                        infoVersion[1] = Int32.Parse(verInfoArr[0]);
                                                        infoVersion[2] = Int32.Parse(verInfoArr[1]);
                                                        infoVersion[3] = Int32.Parse(verInfoArr[3]);
                                                        infoVersion[4] = Int32.Parse(verInfoArr[4]);
                                                        infoVersion[5] = Int32.Parse(verInfoArr[5]);
                                                        infoVersion[6] = Int32.Parse(verInfoArr[6]);
                                                    } catch { break; }

                                                    // The installed driver has to be older than the update to install it
                                                    bool bReportedInstalled = false;
                                                    // This is an ordered element-by-element comparison.
                                                    // The first differing element decides. If all seven
                                                    // are equal when i reaches 6, the installed driver
                                                    // counts as matching.
                                                    for (int i = 0; i < 7; i++)
                                                    {
                                                        if (compareVersion[i] > infoVersion[i])
                                                        {
                                                            // Current driver is newer, so it doesn't need an update
                                                            XmlElement e = xmlDoc.CreateElement("up_to_date");
                                                            e.InnerText = "true";
                                                            xmlNode.AppendChild(e);
                                                            bReportedInstalled = true;
                                                            break;
                                                        }
                                                        else if (compareVersion[i] < infoVersion[i])
                                                        {
                                                            break; // Need to update; exit loop to be handled later
                                                        }
                                                        // else version sections match, so keep going

                                                        if (6 == i)
                                                        {
                                                            // The update desired driver matches this one, so it doesn't need an update
                                                            XmlElement e = xmlDoc.CreateElement("up_to_date");
                                                            e.InnerText = "true";
                                                            xmlNode.AppendChild(e);
                                                            bReportedInstalled = true;
                                                        }
                                                    }

                                                    if (bReportedInstalled)
                                                    {
                                                        break; // No need to process other devices for this update info
                                                    }
                                                } // else this entry wasn't the devce the update is for
                                            } // else a problem reading a device entry
                                        } // end OpenSuKey
                                    } // end try subkey for pre-check
                                    catch { }
                                } // end subkey loop
                            } // end subkey null check
                        } // end using scope
                    } // end all required XMl nodes check
                } // end foreach driver loop
            }
            catch (Exception) { }

            // Check the OEM Inf files in the Windows Inf folder for driver packages that are already installed
            try
            {
                foreach (String filename in Directory.EnumerateFiles(Path.Combine(windows, "Inf"), "oem*.inf", SearchOption.TopDirectoryOnly))
                {
                    FileInfo fileInfo = new FileInfo(filename);
                    String fileData = File.ReadAllText(filename);
                    foreach (XmlNode xmlNode in driverUpdateInfo)
                    {
                        XmlNode up_to_date_node = xmlNode.SelectSingleNode("up_to_date");
                        if (null != up_to_date_node && up_to_date_node.InnerText.Equals("true"))
                            continue;

                        String device_name = xmlNode.SelectSingleNode("device_name").InnerText;
                        // Sierra entries on a Quectel or no-cell system, and Quectel entries on a
                        // Sierra or no-cell system, are marked up to date. An unknown cell type
                        // (0xFFFF) matches neither case, so both vendors' entries stay eligible.
                        if (device_name.Contains(SIERRA) && (CELL_TYPE_NONE == this.cellType || CELL_TYPE_QUECTEL == this.cellType) ||
                            device_name.Contains(QUECTEL) && (CELL_TYPE_NONE == this.cellType || CELL_TYPE_SIERRA == this.cellType))
                        {
                            XmlElement e = xmlDoc.CreateElement("up_to_date"); // Drivers for a cell module that isn't in this system don't need an update
                            e.InnerText = "true";
                            xmlNode.AppendChild(e);
                            continue;
                        }

                        XmlNode file_size_node = xmlNode.SelectSingleNode("inf_file_size");
                        XmlNode hardware_id_node = xmlNode.SelectSingleNode("hardware_id");
                        XmlNode ver_compare_string_node = xmlNode.SelectSingleNode("ver_compare_string");
                        if (null != ver_compare_string_node && null != hardware_id_node && null != file_size_node)
                        {
                            // The XML stores line breaks as the two-character sequences \r and \n.
                            // They are turned into real CR and LF characters so the text can match
                            // multi-line INF content.
                            String compare_string_verify = ver_compare_string_node.InnerText.Replace("\\r", "\r").Replace("\\n", "\n"); // Escaped returns and newlines in the xml are turned into the real characters
                            String hardware_id_verify = hardware_id_node.InnerText;
                            // UInt32.Parse throws on a missing number or a non-number here. The
                            // throw ends the whole INF scan through the outer catch, and the
                            // method then returns false.
                            UInt32 file_size_verify = UInt32.Parse(file_size_node.InnerText);
                            // An INF counts as already installed only when all three conditions
                            // hold: the byte size matches exactly, and the file contains both the
                            // hardware id and the version string.
                            if (fileInfo.Length == file_size_verify && fileData.Contains(hardware_id_verify) && fileData.Contains(compare_string_verify))
                            {
                                XmlElement e = xmlDoc.CreateElement("up_to_date"); // Report this Inf file as already installed so the update client doesn't waste time processing it
                                e.InnerText = "true";
                                xmlNode.AppendChild(e);
                            }
                        }
                    }
                } // Each Inf file loop

                // Inspect the driver list to see if any drivers need to be updated
                foreach (XmlNode xmlNode in driverUpdateInfo)
                {
                    bool bOk = false;     // 'Ok' status for non-processed table entries (i.e. no drivers matching this entry)
                    XmlNode up_to_date_node = xmlNode.SelectSingleNode("up_to_date");
                    if (null != up_to_date_node && up_to_date_node.InnerText.Equals("true"))
                        bOk = true;

                    if (false == bOk) // This driver xml entry has not been marked as up to date
                    {
                        String device_name = xmlNode.SelectSingleNode("device_name").InnerText;
                        bDriverUpdateNeeded = true;
                        return true;
                    }
                }

                return true;
            } catch (Exception) { return false; }
        }

        private bool CheckForUpdates_CheckRegistry(XmlNode xmlNode, out bool bRegUpdateNeeded)
        {
            bRegUpdateNeeded = false;
            String name = xmlNode.Attributes["name"].Value;
            try
            {
                String key_name = xmlNode.SelectSingleNode("key_name").InnerText;
                String value_name = xmlNode.SelectSingleNode("value_name").InnerText;
                RegistryValueKind value_type;
                // The type name is matched case-insensitively. Unknown types make the test fail.
                switch (xmlNode.SelectSingleNode("value_type").InnerText.ToLower())
                {
                    case "binary": value_type = RegistryValueKind.Binary; break;
                    case "dword": value_type = RegistryValueKind.DWord; break;
                    case "expandstring": value_type = RegistryValueKind.ExpandString; break;
                    case "multistring": value_type = RegistryValueKind.MultiString; break;
                    case "qword": value_type = RegistryValueKind.QWord; break;
                    case "string": value_type = RegistryValueKind.String; break;
                    default: return false;
                }
                String value = xmlNode.SelectSingleNode("value").InnerText;


                RegistryHive hive;
                // The key must begin with one of these three prefixes. Replace removes every
                // occurrence of the prefix, not just the leading one.
                if (key_name.StartsWith("HKLM\\"))
                {
                    hive = RegistryHive.LocalMachine;
                    key_name = key_name.Replace("HKLM\\", "");
                }
                else if (key_name.StartsWith("HKCU\\"))
                {
                    hive = RegistryHive.CurrentUser;
                    key_name = key_name.Replace("HKCU\\", "");
                }
                else if (key_name.StartsWith("HKCR\\"))
                {
                    hive = RegistryHive.ClassesRoot;
                    key_name = key_name.Replace("HKCR\\", "");
                }
                else
                {
                    return false; // Completely failed to test; 
                }

                // Open the 64-bit registry view so a 32-bit process sees the same keys as 64-bit programs
                RegistryKey baseKey = null;
                RegistryKey openKey = null;
                try // Try block to ensure the Dispose functions are called
                {
                    // The 64-bit view keeps a 32-bit process from being redirected to WOW6432Node.
                    baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                    if (null == baseKey)
                        return false; // Failed to test


                    bool bRegFound = false;
                    openKey = baseKey.OpenSubKey(key_name, false);
                    if (openKey != null)
                    {
                        object key = openKey.GetValue(value_name);
                        if (key != null)
                        {
                            RegistryValueKind actualKind = openKey.GetValueKind(value_name);
                            // A value of a different kind from the desired one counts as needing
                            // an update.
                            if (actualKind == value_type)
                            {
                                // Check actual versus desired values
                                switch (actualKind)
                                {
                                case RegistryValueKind.DWord:
                                    {
                                        // REG_DWORD comes back as Int32 and is reinterpreted as
                                        // unsigned, so a stored -1 matches the XML text
                                        // "4294967295".
                                        UInt32 actualValue = (UInt32)((Int32)key);
                                        if (UInt32.Parse(value).Equals(actualValue))
                                            bRegFound = true;
                                    }
                                    break;
                                case RegistryValueKind.QWord:
                                    {
                                        UInt64 actualValue = (UInt64)((Int64)key);
                                        if (UInt64.Parse(value).Equals(actualValue))
                                            bRegFound = true;
                                    }
                                    break;
                                case RegistryValueKind.ExpandString:
                                    {
                                        // The desired text is expanded before comparing, while the
                                        // stored value is compared as GetValue returns it.
                                        if (((string)key).Equals(Environment.ExpandEnvironmentVariables(value)))
                                            bRegFound = true;
                                    }
                                    break;
                                case RegistryValueKind.String:
                                    {
                                        if (((string)key).Equals(value))
                                            bRegFound = true;
                                    }
                                    break;
                                    // MultiString and Binary types are not supported
                                    default:
                                    return false; // Failed to test
                                }
                            }
                        }
                    }

                    if (bRegFound)
                        return true; // Completely tested; don't need to update

                    // Reg not found
                    bRegUpdateNeeded = true;
                }
                finally // Ensure Dispose is called
                {
                    if (null != openKey)
                    {
                        openKey.Close();
                        openKey.Dispose();
                        openKey = null;
                    }

                    if (null != baseKey)
                    {
                        baseKey.Close();
                        baseKey.Dispose();
                        baseKey = null;
                    }
                }

                return true; // It seems we tested correctly
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The result is below 0 when the file's version is older, 0 when equal and 1 when newer.
        /// -2 means the file is missing and -3 means an error. The parts are compared major, minor,
        /// build, private.
        /// </summary>
        private Int32 CompareFileVersions(String filename, APP_VER_INFO vi)
        {
            try
            {
                if (!File.Exists(filename))
                    return -2;

                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(filename);
                if (fvi.FileMajorPart < vi.major)
                    return -1;
                if (fvi.FileMajorPart > vi.major)
                    return 1;

                if (fvi.FileMinorPart < vi.minor)
                    return -1;
                if (fvi.FileMinorPart > vi.minor)
                    return 1;

                if (fvi.FileBuildPart < vi.build)
                    return -1;
                if (fvi.FileBuildPart > vi.build)
                    return 1;

                if (fvi.FilePrivatePart < vi.priv)
                    return -1;
                if (fvi.FilePrivatePart > vi.priv)
                    return 1;

                return 0;
            }
            catch (Exception) { }

            return -3;
        }

        #region Designer Generated Code
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.CanHandleSessionChangeEvent = true;
            this.ServiceName = "ST1SvcUpdateHelper";
        }
        private System.ComponentModel.IContainer components = null;
        #endregion // Designer Generated Code
    }
}
