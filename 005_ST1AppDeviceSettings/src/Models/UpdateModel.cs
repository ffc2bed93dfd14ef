/*
 * Checks for and applies device updates described by XML manifests fetched from an update server,
 * and drives the update page's single button through a view model. The constructor reads vendor
 * registry values and command-line switches, then may start UpdateThread on a worker thread.
 * UpdateThread acts on the current button mode, and MainUpdateFunction walks the manifests in a
 * check-only or apply pass, handing each entry to a helper for drivers, apps, files, registry
 * values, EC, BIOS or installers. Applying needs elevation, so the app relaunches itself elevated
 * with switches the constructor understands. Registry values under the vendor key coordinate with
 * a separate update helper service.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Principal;
using ST1AppDeviceSettings.ViewModels;

namespace ST1AppDeviceSettings.Models
{
    /// <summary>
    /// Every public property setter calls back into the UpdateViewModel so the page refreshes, and
    /// these setters run both on the UI thread and on the worker thread started by
    /// CheckOrUpdateNow.
    /// </summary>
    internal class UpdateModel
    {
        /// <summary>
        /// Production manifest base; GetUpdateConfig returns it unless the vendor key holds a
        /// nonzero UseTestUpdateUrl DWORD. Manifest file names are appended directly, so the base
        /// must end with a slash.
        /// </summary>
        const string UPDATE_URL_BASE = "https://osupdates.example/selvelia/";
        /// <summary>
        /// Test manifest base, selected by a nonzero UseTestUpdateUrl; choosing it is also written
        /// to the details log.
        /// </summary>
        const string UPDATE_URL_BASE_TEST = "https://osupdates.example/selvelia_test/";

        /// <summary>
        /// Chosen once in the constructor and put in front of every manifest name that
        /// MainUpdateFunction loads; the download URLs themselves come from each node's url
        /// element.
        /// </summary>
        readonly string updateUrlBase;

        /// <summary>
        /// Switches that RestartSelf passes to the elevated relaunch and that the constructor finds
        /// with a substring test: -update_now goes straight to download-and-apply, -update_page
        /// starts a check when nothing is pending, and the two set_check switches let an elevated
        /// instance store the automatic-check setting.
        /// </summary>
        internal const string RESTART_FOR_UPDATES = "-update_now";
        internal const string RESTART_TO_UPDATE_PAGE = "-update_page";
        internal const string RESTART_SET_CHECK_FOR_UPDATES_OFF = "-set_check_for_updates_off";
        internal const string RESTART_SET_CHECK_FOR_UPDATES_ON = "-set_check_for_updates_on";
        /// <summary>
        /// The current mode also names what the button does: UpdateThread captures it and switches
        /// on it, DISABLED is set while work runs, and each failure path sets the mode the user
        /// should see next.
        /// </summary>
        internal enum UPDATE_BUTTON_MODE
        {
            DISABLED,
            CHECK_FOR_UPDATES,
            DOWNLOAD_AND_APPLY,
            RESTART_NOW,
            POWER_OFF_NOW
        }

        /// <summary>
        /// View model that the property setters notify; it is assigned first in the constructor
        /// because LogMessage and the button setters call into it.
        /// </summary>
        readonly UpdateViewModel _uvm;
        /// <summary>
        /// Version info of the running executable; UpdateThread compares its FileName with the
        /// expected install path before any work.
        /// </summary>
        readonly FileVersionInfo curFvi = null;
        /// <summary>
        /// Whether the process token is in the Administrators role; HKLM writes and service control
        /// need it, so the automatic-check setter and the apply path relaunch through RestartSelf
        /// when it is false.
        /// </summary>
        readonly bool isElevated;
        readonly string windowsFolder;
        readonly string system32Folder;
        readonly string programFiles;
        /// <summary>
        /// Install folder under Program Files where this app and ST1AppUpdateHelper.exe are
        /// expected to live.
        /// </summary>
        readonly string sytaDortemsFolder;
        /// <summary>
        /// Paths of the .bak files that MainUpdateFunction_CheckOrUpdateApp leaves when it renames
        /// an in-use app or DLL aside. Their presence means an apply pass started and has not
        /// finished its cleanup, so a check jumps straight to download-and-apply and a finished
        /// apply deletes them.
        /// </summary>
        readonly string[] bakFileNames;
        /// <summary>
        /// Slots in bakFileNames; only BAK_INDEX_TOUCH_DLL is read by index, while the other code
        /// walks the whole array.
        /// </summary>
        const int BAK_INDEX_DEV_SETTINGS = 0;
        const int BAK_INDEX_TOUCH_DLL = 1;
        const int BAK_INDEX_INFO_DLL_SYSTEM32 = 2;
        const int BAK_FILE_COUNT = 3;
        /// <summary>
        /// Scratch folder for one apply pass, created under System32; an empty string means none
        /// exists, which DeleteWorkingDirectory relies on. Every download and zip extraction lands
        /// here.
        /// </summary>
        string workingDirectory = "";

        /// <summary>
        /// Bits of updateFlags; when a bit is clear, MainUpdateFunction_CheckDrivers skips the
        /// registry version check for the drivers tied to that device. For example an UpdateFlags
        /// value of 0x1B (binary 011011) leaves the Wi-Fi bit (1 &lt;&lt; 2) and the cellular bit
        /// (1 &lt;&lt; 5) clear.
        /// </summary>
        const uint FRONT_CAMERA_ENABLED = 1 << 0;
        const uint BACK_CAMERA_ENABLED = 1 << 1;
        const uint WIFI_ENABLED = 1 << 2;
        const uint BLUETOOTH_ENABLED = 1 << 3;
        const uint LEDS_ENABLED = 1 << 4;
        const uint CELL_GNSS_ENABLED = 1 << 5;
        /// <summary>
        /// All six bits set (0x3F is binary 111111), so every device is checked when the registry
        /// holds no UpdateFlags value.
        /// </summary>
        const uint DEFAULT_UPDATE_FLAGS = 0x3F;

        /// <summary>
        /// Cellular module type from the native DLL, used to mark the drivers of modules that are
        /// not fitted as not needing updates; it is forced to UInt16.MaxValue when the query fails.
        /// </summary>
        readonly UInt16 cellType = UInt16.MaxValue;
        /// <summary>
        /// Starts at the all-enabled default and is replaced by RefreshUpdateFlags when the
        /// registry holds a value.
        /// </summary>
        uint updateFlags = DEFAULT_UPDATE_FLAGS;

        /// <summary>
        /// Backing fields for the bound properties; the setters below notify the view model, while
        /// the constructor and GetUpdateConfig write some of these fields directly without any
        /// notification.
        /// </summary>
        string _updateStatus;
        UPDATE_BUTTON_MODE _updateButtonMode;
        Visibility _checkOrUpdateButtonVisibility;
        string _checkOrUpdateButtonText;
        bool _updateButtonIsImportant;
        string _updateDetails;
        bool _checkForUpdatesAutomatically;
        /// <summary>
        /// Filled by GetUpdateConfig and refreshed on every LastChecked read.
        /// </summary>
        DateTime _lastCheckedDateTime;
        /// <summary>
        /// Minimum time between automatic checks, read from UpdateFrequencyInTicks; here it only
        /// chooses the initial status text.
        /// </summary>
        long _updateFrequencyInTicks;
        /// <summary>
        /// One week in ticks: 10,000 ticks per millisecond times 1000 is 10,000,000 per second,
        /// times 60 × 60 × 24 × 7 gives 6,048,000,000,000.
        /// </summary>
        const long DEFAULT_UpdateFrequencyInTicks = (TimeSpan.TicksPerMillisecond * 1000) * 60 * 60 * 24 * 7;

        /// <summary>
        /// Substrings searched for in driver and device names to tie entries to a cellular module
        /// type; Contains matches them case-sensitively.
        /// </summary>
        const string SIERRA = "Sierra";
        const string QUECTEL = "Quectel";

        /// <summary>
        /// Name used for WMI lookups, custom commands, service control and creation; only a service
        /// with exactly this name may be updated through the app and service path.
        /// </summary>
        const string UPDATE_SERVICE_NAME = "ST1SvcUpdateHelper";
        const string UPDATE_SERVICE_DISPLAY_NAME = "SELVELIA Update Helper Service";

        /// <summary>
        /// updateArgs must not be null because Contains is called on it. Paths and configuration
        /// are loaded before any status decision, GetUpdateConfig runs before the interval test
        /// because it fills _lastCheckedDateTime and _updateFrequencyInTicks, and CheckOrUpdateNow
        /// comes last so the worker thread sees a fully built object.
        /// </summary>
        internal UpdateModel(UpdateViewModel uvm, string updateArgs)
        {
            _uvm = uvm;
            // Setting the mode fills in the button text, visibility and importance through their
            // setters before any status is chosen.
            UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;

            Assembly curAssem = Assembly.GetExecutingAssembly();
            curFvi = FileVersionInfo.GetVersionInfo(curAssem.Location);

            // Elevation is read once and fixed for the life of the process; changing it takes a
            // relaunch through RestartSelf.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                isElevated = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }

            // Loads the per-device bit mask before any driver check can read it.
            RefreshUpdateFlags();

            try
            {
                // ProgramW6432 gives the 64-bit Program Files path even when the process runs as
                // 32-bit; a missing variable falls back to the literal path below.
                programFiles = Environment.GetEnvironmentVariable("ProgramW6432");
            }
            catch { }
            if (String.IsNullOrEmpty(programFiles))
            {
                programFiles = @"c:\Program Files\";
            }

            try
            {
                // A failed lookup falls through to the fixed Windows path below, so windowsFolder
                // is never empty afterwards.
                windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            }
            catch { }
            if (String.IsNullOrEmpty(windowsFolder))
            {
                windowsFolder = @"c:\Windows";
            }

            system32Folder = Path.Combine(windowsFolder, "System32");
            sytaDortemsFolder = Path.Combine(programFiles, "DorneBex");

            // Indexed by the BAK_INDEX constants; the names match the .bak paths that the rename
            // step produces when manifest paths point at these locations.
            bakFileNames = new string[BAK_FILE_COUNT];
            bakFileNames[BAK_INDEX_DEV_SETTINGS] = Path.Combine(sytaDortemsFolder, "ST1AppDeviceSettings.exe.bak");
            bakFileNames[BAK_INDEX_TOUCH_DLL] = Path.Combine(system32Folder, "ST1DllTouchscreen.dll.bak");
            bakFileNames[BAK_INDEX_INFO_DLL_SYSTEM32] = Path.Combine(system32Folder, "ST1DllInfo.dll.bak");

            // GetCellType writes through the ref parameter; when it reports failure the field is
            // set to UInt16.MaxValue whatever was written.
            if (!NativeDllInfo.GetCellType(ref this.cellType))
            {
                this.cellType = UInt16.MaxValue;
            }

            // Also loads _checkForUpdatesAutomatically, _updateFrequencyInTicks and
            // _lastCheckedDateTime, and may log the test-URL notice.
            updateUrlBase = GetUpdateConfig();

            // A nonzero UpdateAvailable is written by this class at the start of an apply pass,
            // when a second BIOS round is pending, and after a failed service start, so it means
            // updates remain to be applied.
            int updateAvailable = 0;
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DorneBex", false))
                {
                    if (rk != null)
                    {
                        object orkv = rk.GetValue("UpdateAvailable");
                        // Only a DWORD counts; a value of another kind leaves updateAvailable at
                        // 0.
                        if ((null != orkv) && (typeof(int) == orkv.GetType()))
                        {
                            updateAvailable = (int)orkv;
                        }
                    }
                }
            }
            catch { }

            // An update flagged in the registry, or a relaunch with -update_now, starts in
            // download-and-apply mode; in the -update_now case the call at the end then runs it at
            // once.
            if ((updateAvailable != 0) ||
                updateArgs.Contains(RESTART_FOR_UPDATES))
            {
                _updateStatus = Translations.Translate(Translations.StringUpdateUpdatesAvailable);
                UpdateButtonMode = UPDATE_BUTTON_MODE.DOWNLOAD_AND_APPLY;
            }
            else
            {
                // A device never checked has ticks 0 and always gets the need-to-check text.
                // Otherwise, with the one-week default and a last check at tick T, the text
                // changes once UtcNow reaches T + 6,048,000,000,000.
                long next = _lastCheckedDateTime.Ticks + _updateFrequencyInTicks;
                if ((_lastCheckedDateTime.Ticks == 0) || (next <= DateTime.UtcNow.Ticks))
                {
                    // Time to check for updates
                    _updateStatus = Translations.Translate(Translations.StringUpdateNeedToCheck);
                }
                else
                {
                    _updateStatus = Translations.Translate(Translations.StringUpdateYourUpToDate);
                }
                UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
            }

            // These switches arrive from RestartSelf; without elevation the setter below tries
            // another elevated relaunch, so the log records that this start did not get admin
            // rights.
            if (updateArgs.Contains(RESTART_SET_CHECK_FOR_UPDATES_OFF))
            {
                if (!isElevated)
                {
                    LogMessage("Error, did not get started with admin rights");
                }
                CheckForUpdatesAutomatically = false;
            }

            if (updateArgs.Contains(RESTART_SET_CHECK_FOR_UPDATES_ON))
            {
                if (!isElevated)
                {
                    LogMessage("Error, did not get started with admin rights");
                }
                CheckForUpdatesAutomatically = true;
            }

            // Starts the worker for -update_now, or for -update_page when nothing is pending; with
            // UpdateAvailable set, -update_page alone only shows the available status.
            if (((updateAvailable == 0) &&
                 updateArgs.Contains(RESTART_TO_UPDATE_PAGE)) ||
                updateArgs.Contains(RESTART_FOR_UPDATES))
            {
                CheckOrUpdateNow();
            }
        }

        /// <summary>
        /// Without elevation the setter stores nothing: it relaunches elevated with a switch, and
        /// that instance's constructor sets the property again. Elevated, the registry write has to
        /// succeed before the field changes, and turning checks off also clears any shown update
        /// notification.
        /// </summary>
        public bool CheckForUpdatesAutomatically
        {
            get
            {
                return _checkForUpdatesAutomatically;
            }
            set
            {
                if (!isElevated)
                {
                    if (value)
                    {
                        RestartSelf(RESTART_SET_CHECK_FOR_UPDATES_ON);
                    }
                    else
                    {
                        RestartSelf(RESTART_SET_CHECK_FOR_UPDATES_OFF);
                    }
                }
                else
                {
                    // The registry write comes first, so a failed write leaves the field unchanged
                    // and only shows an error box.
                    if (!SetUpdateConfig(value))
                    {
                        MessageBox.Show(Translations.Translate(Translations.StringErrorSavingChanges));
                        return;
                    }

                    _checkForUpdatesAutomatically = value;
                    if (!_checkForUpdatesAutomatically)
                    {
                        ClearNotifications(/*wait*/false);
                    }
                }
            }
        }

        /// <summary>
        /// Every assignment refreshes the status text in the view model, including those made from
        /// UpdateThread.
        /// </summary>
        public string UpdateStatus
        {
            get
            {
                return _updateStatus;
            }
            set
            {
                _updateStatus = value;
                _uvm.UpdateStatusText();
            }
        }

        /// <summary>
        /// Reads LastCheckedTicks afresh on each get and stores it in _lastCheckedDateTime; returns
        /// an empty string when the key or a QWORD value is missing. UpdateThread polls this text
        /// to see when the service has recorded a new check.
        /// </summary>
        public string LastChecked
        {
            get
            {
                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DorneBex", false))
                    {
                        if (rk != null)
                        {
                            object objLastCheckedTicks = rk.GetValue("LastCheckedTicks");
                            if ((null != objLastCheckedTicks) && typeof(Int64) == objLastCheckedTicks.GetType())
                            {
                                _lastCheckedDateTime = new DateTime((Int64)objLastCheckedTicks);
                                // The stored ticks come from DateTime.UtcNow; the new DateTime has
                                // an unspecified kind, which ToLocalTime treats as UTC before
                                // converting for display.
                                return Translations.Translate(Translations.StringUpdateLastChecked) + _lastCheckedDateTime.ToLocalTime().ToString();
                            }
                        }
                    }
                }
                catch { }

                return "";
            }
        }

        /// <summary>
        /// Private so only this class changes the mode; each case sets the three button properties,
        /// and RESTART_NOW and POWER_OFF_NOW are the modes flagged as important.
        /// </summary>
        UPDATE_BUTTON_MODE UpdateButtonMode
        {
            get
            {
                return _updateButtonMode;
            }
            set
            {
                _updateButtonMode = value;
                // default leaves the button untouched; every defined mode has its own case.
                switch (_updateButtonMode)
                {
                    default:
                        break;

                    case UPDATE_BUTTON_MODE.DISABLED:
                        CheckOrUpdateButtonText = "";
                        CheckOrUpdateButtonVisibility = Visibility.Collapsed;
                        UpdateButtonIsImportant = false;
                        break;

                    case UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES:
                        CheckOrUpdateButtonText = Translations.Translate(Translations.StringUpdateCheckForUpdates);
                        CheckOrUpdateButtonVisibility = Visibility.Visible;
                        UpdateButtonIsImportant = false;
                        break;

                    case UPDATE_BUTTON_MODE.DOWNLOAD_AND_APPLY:
                        CheckOrUpdateButtonText = Translations.Translate(Translations.StringUpdateDownloadAndApply);
                        CheckOrUpdateButtonVisibility = Visibility.Visible;
                        UpdateButtonIsImportant = false;
                        break;

                    case UPDATE_BUTTON_MODE.RESTART_NOW:
                        CheckOrUpdateButtonText = Translations.Translate(Translations.StringUpdateRestartNow);
                        CheckOrUpdateButtonVisibility = Visibility.Visible;
                        UpdateButtonIsImportant = true;
                        break;

                    case UPDATE_BUTTON_MODE.POWER_OFF_NOW:
                        CheckOrUpdateButtonText = Translations.Translate(Translations.StringUpdatePowerOffNow);
                        CheckOrUpdateButtonVisibility = Visibility.Visible;
                        UpdateButtonIsImportant = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Each of the three button properties notifies its own view model method, so one mode
        /// change causes three refreshes.
        /// </summary>
        public Visibility CheckOrUpdateButtonVisibility
        {
            get
            {
                return _checkOrUpdateButtonVisibility;
            }
            set
            {
                _checkOrUpdateButtonVisibility = value;
                _uvm.UpdateCheckOrUpdateButtonVisibility();
            }
        }

        public string CheckOrUpdateButtonText
        {
            get
            {
                return _checkOrUpdateButtonText;
            }
            set
            {
                _checkOrUpdateButtonText = value;
                _uvm.UpdateCheckOrUpdateButtonText();
            }
        }

        public bool UpdateButtonIsImportant
        {
            get
            {
                return _updateButtonIsImportant;
            }
            set
            {
                _updateButtonIsImportant = value;
                _uvm.UpdateCheckOrUpdateButtonImportance();
            }
        }

        /// <summary>
        /// Accumulated log shown on the page; LogMessage is its only writer and nothing here clears
        /// it.
        /// </summary>
        public string UpdateDetails
        {
            get
            {
                return _updateDetails;
            }
            set
            {
                _updateDetails = value;
                _uvm.UpdateDetailsText();
            }
        }


        /// <summary>
        /// Runs UpdateThread on a new thread and returns at once; the DISABLED mode set at the
        /// start of UpdateThread collapses the button while that worker runs.
        /// </summary>
        internal void CheckOrUpdateNow()
        {
            // A Thread is a foreground thread by default, so the process stays alive until the
            // worker finishes.
            Thread thr = new Thread(new ThreadStart(UpdateThread));
            thr.Start();
        }

        /// <summary>
        /// Appends one CRLF-terminated line to UpdateDetails, so each message triggers a details
        /// refresh; the text grows for the life of the object.
        /// </summary>
        private void LogMessage(string msg)
        {
            this.UpdateDetails += msg + "\r\n";
        }

        /// <summary>
        /// Resets the three settings to defaults before reading, so absent or wrongly typed values
        /// fall back to automatic checks on, a one-week interval and never checked. Only DWORD
        /// values count for the two flags and only QWORD values for the ticks; a registry exception
        /// keeps whatever was read before it.
        /// </summary>
        private string GetUpdateConfig()
        {
            // Set defaults
            _checkForUpdatesAutomatically = true;
            _updateFrequencyInTicks = DEFAULT_UpdateFrequencyInTicks;
            _lastCheckedDateTime = new DateTime(0);

            string urlBase = UPDATE_URL_BASE;
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DorneBex", false))
                {
                    // If the key doesn't exist, just use defaults
                    if (rk != null)
                    {
                        // Any nonzero DWORD switches to the test base and logs the choice to the
                        // details.
                        object obj = rk.GetValue("UseTestUpdateUrl");
                        if ((null != obj) && typeof(Int32) == obj.GetType())
                        {
                            if ((Int32)obj != 0)
                            {
                                urlBase = UPDATE_URL_BASE_TEST;
                                LogMessage("Using TEST update URL");
                            }
                        }

                        obj = rk.GetValue("CheckForUpdatesAutomatically");
                        if ((null != obj) && typeof(Int32) == obj.GetType())
                        {
                            // Only an explicit 0 turns checks off; any other DWORD keeps the
                            // default true.
                            if ((Int32)obj == 0)
                            {
                                _checkForUpdatesAutomatically = false;
                            }
                        }

                        // A QWORD interval replaces the one-week default as stored, with no range
                        // check.
                        obj = rk.GetValue("UpdateFrequencyInTicks");
                        if ((null != obj) && typeof(Int64) == obj.GetType())
                        {
                            _updateFrequencyInTicks = (Int64)obj;
                        }

                        obj = rk.GetValue("LastCheckedTicks");
                        if ((null != obj) && typeof(Int64) == obj.GetType())
                        {
                            _lastCheckedDateTime = new DateTime((Int64)obj);
                        }
                    }
                }
            }
            catch { }

            return urlBase;
        }

        /// <summary>
        /// Writes the bool as a DWORD of 1 or 0; returns false if the vendor key is absent or
        /// cannot be opened for writing.
        /// </summary>
        private bool SetUpdateConfig(bool bCheckForUpdatesAutomatically)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DorneBex", true))
                {
                    if (rk != null)
                    {
                        rk.SetValue("CheckForUpdatesAutomatically", bCheckForUpdatesAutomatically, RegistryValueKind.DWord);

                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Starts another copy of this executable with the runas verb, which raises an elevation
        /// prompt, then queues Application.Shutdown on the UI dispatcher so it also works from the
        /// worker thread. If the prompt is declined or the start fails, Process.Start throws, the
        /// message is logged and false is returned with this instance left running. True only means
        /// the new process started.
        /// </summary>
        private bool RestartSelf(string args)
        {
            LogMessage("Restarting Device Settings for updates");

            try
            {
                // The running assembly's location restarts the same executable; args carries one
                // of the RESTART_ switches.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = Assembly.GetExecutingAssembly().Location,
                    Verb = "runas",
                    Arguments = args
                };
                Process.Start(startInfo);

                // BeginInvoke queues the shutdown on the UI thread and returns immediately, so the
                // caller can still set status text before the app closes.
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    Application.Current.Shutdown();
                }));

                return true;
            }
            catch (Exception ex)
            {
                LogMessage("Exception restarting Device Settings app for updates: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Runs on the worker thread started by CheckOrUpdateNow and acts on the mode captured at
        /// entry: check, download-and-apply, restart or power off. Each failure path sets a status
        /// and a mode again so the button comes back, and the outer catch does the same after
        /// removing the working folder.
        /// </summary>
        private void UpdateThread()
        {
            // Captured before the mode is switched to DISABLED below, since that assignment
            // overwrites the value the switch needs.
            UPDATE_BUTTON_MODE curMode = UpdateButtonMode;

            try
            {
                // Updates only run from the install folder; a copy elsewhere reports an error and
                // returns before the button is disabled, so the mode stays as it was.
                if (!string.Equals(curFvi.FileName, Path.Combine(sytaDortemsFolder, "ST1AppDeviceSettings.exe"), StringComparison.OrdinalIgnoreCase))
                {
                    LogMessage("ST1AppDeviceSettings is not running from the correct location");
                    UpdateStatus = Translations.Translate(Translations.StringUpdateErrorCheckingForUpdates);
                    return;
                }

                // Collapses the button while work runs, so the button cannot start a second
                // worker.
                UpdateButtonMode = UPDATE_BUTTON_MODE.DISABLED;

                switch (curMode)
                {
                    case UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES:
                        {
                            UpdateStatus = Translations.Translate(Translations.StringUpdateCheckingforUpdates);

                            // If something is already downloaded, just make this a "Download and Apply"
                            //  This could be the Update Service, since if we got here the user would
                            //  have had to manually run ST1AppDeviceSettings.exe in order to
                            //  check for updates.
                            foreach (string fileName in bakFileNames)
                            {
                                // Any leftover .bak means an earlier apply renamed files aside and
                                // did not finish, so the apply path is offered instead of a fresh
                                // check.
                                if (File.Exists(fileName))
                                {
                                    UpdateStatus = Translations.Translate(Translations.StringUpdateUpdatesAvailable);
                                    UpdateButtonMode = UPDATE_BUTTON_MODE.DOWNLOAD_AND_APPLY;
                                    return;
                                }
                            }

                            // Early pass first: it reads only ST1AppDeviceSettings.xml, and
                            // webClient may be null because check-only passes return before any
                            // download.
                            if (!MainUpdateFunction(bEarlyUpdates: true, bJustChecking: true, out bool bOsUpdatesNeeded, /*webClient*/null, out bool bRestartRequired, out string patchJDate, out bool bAnotherBiosUpdateNeeded, out bool bEcUpdatePending, out bool bCellUpdated))
                            {
                                // A failed pass restores the check button so the user can try
                                // again.
                                UpdateStatus = Translations.Translate(Translations.StringUpdateErrorCheckingForUpdates);
                                UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                                return;
                            }

                            // An inactive Windows license is also offered as an update, because
                            // the apply path calls ActivateLicense after its early pass.
                            if (bOsUpdatesNeeded || !LicenseIsActive())
                            {
                                UpdateStatus = Translations.Translate(Translations.StringUpdateUpdatesAvailable);
                                UpdateButtonMode = UPDATE_BUTTON_MODE.DOWNLOAD_AND_APPLY;
                                return;
                            }

                            // If no EarlyUpdates are needed, check for Drivers (a bit slower)
                            if (!MainUpdateFunction(bEarlyUpdates: false, bJustChecking: true, out bool bDriverUpdatesNeeded, /*webClient*/null, out bRestartRequired, out patchJDate, out bAnotherBiosUpdateNeeded, out bEcUpdatePending, out bCellUpdated))
                            {
                                UpdateStatus = Translations.Translate(Translations.StringUpdateErrorCheckingForUpdates);
                                UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                                return;
                            }

                            if (bDriverUpdatesNeeded)
                            {
                                UpdateStatus = Translations.Translate(Translations.StringUpdateUpdatesAvailable);
                                UpdateButtonMode = UPDATE_BUTTON_MODE.DOWNLOAD_AND_APPLY;
                                return;
                            }

                            LogMessage("Done checking for updates");
                            // Snapshot of the display text, compared in the poll below to detect
                            // the service's new LastCheckedTicks.
                            string orgLastCheckedText = LastChecked;

                            // Asks the helper service to run its own check, then polls the
                            // LastChecked text every 100 ms, 50 times, for at most about 5
                            // seconds, stopping as soon as it changes; a service that never writes
                            // the value just costs the full wait.
                            SendCustomMessageToService((int)ServiceFunctions.CheckForUpdatesNow);
                            for (int cnt = 0; cnt < 50 /* limit to 5 seconds */; cnt++)
                            {
                                Thread.Sleep(100);
                                string newLastCheckedText = LastChecked;
                                // The first change in the text means the service stored a new
                                // LastCheckedTicks.
                                if (!orgLastCheckedText.Equals(newLastCheckedText))
                                {
                                    break;
                                }
                            }

                            // Refreshes the last-checked line whether or not the poll saw a
                            // change.
                            _uvm.UpdateLastCheckedText();

                            // Clears any update notification, since the device was just found
                            // current.
                            ClearNotifications(/*wait*/false);
                            UpdateStatus = Translations.Translate(Translations.StringUpdateYourUpToDate);
                            UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                        }
                        break;

                    case UPDATE_BUTTON_MODE.DOWNLOAD_AND_APPLY:
                        {
                            // Without elevation the apply pass cannot write HKLM or control
                            // services, so this instance relaunches elevated with -update_now and,
                            // if that start succeeds, shuts down; the status set below is what
                            // stays visible if it does not.
                            if (!isElevated)
                            {
                                // Restart the app with elevation and -update_now command line
                                RestartSelf(RESTART_FOR_UPDATES);

                                UpdateStatus = Translations.Translate(Translations.StringUpdateUpdatesAvailable);
                                UpdateButtonMode = UPDATE_BUTTON_MODE.DOWNLOAD_AND_APPLY;
                            }
                            else
                            {
                                // Writable vendor key; holding it open lets each exit path below
                                // remove UpdatesInProgress.
                                using (RegistryKey parentRk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DorneBex", true))
                                {
                                    // Without the vendor key no progress markers can be written,
                                    // so the apply pass does not start.
                                    if (parentRk == null)
                                    {
                                        LogMessage("Error opening vendor registry key");
                                        UpdateStatus = Translations.Translate(Translations.StringUpdateErrorApplyingUpdates);
                                        UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                                        return;
                                    }

                                    // A volatile key lives in memory only and does not survive a
                                    // reboot, so an interrupted apply cannot leave the marker
                                    // behind past a restart; the failure paths below also delete
                                    // it themselves.
                                    using (RegistryKey rk = parentRk.CreateSubKey("UpdatesInProgress", true, RegistryOptions.Volatile))
                                    {
                                        if (rk != null)
                                        {
                                            rk.SetValue("UpdatesInProgress", 1, RegistryValueKind.DWord);
                                            rk.Close();
                                        }
                                    }

                                    // Tell the Update Service to back off
                                    parentRk.SetValue("UpdateAvailable", 1, RegistryValueKind.DWord);

                                    // The status is set before the WebClient is created; that one
                                    // client is shared by every download of both passes and
                                    // disposed when the apply pass ends.
                                    UpdateStatus = Translations.Translate(Translations.StringUpdateUpdating);
                                    using (WebClient webClient = new WebClient())
                                    {
                                        // A leftover touchscreen DLL backup means an apply started
                                        // before; the view model's touch profile update has to
                                        // succeed before going on, and a failure aborts with the
                                        // in-progress key removed.
                                        if (File.Exists(bakFileNames[BAK_INDEX_TOUCH_DLL]))
                                        {
                                            // If we get here, we know we need to update the EarlyUpdates too
                                            // just in case we have to get through the 5 touch profiles before updating it
                                            if (!_uvm.UpdateCurrentTouchProfile())
                                            {
                                                UpdateStatus = Translations.Translate(Translations.StringUpdateErrorApplyingUpdates);
                                                UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                                                parentRk.DeleteSubKey("UpdatesInProgress");
                                                return;
                                            }
                                        }

                                        // A fresh GUID name per run keeps downloads from different
                                        // runs apart; the folder is removed on each exit path
                                        // after this point and by the outer catch.
                                        workingDirectory = Path.Combine(system32Folder, Guid.NewGuid().ToString());
                                        Directory.CreateDirectory(workingDirectory);

                                        // Early pass in apply mode: replaces this app, its DLLs
                                        // and the update service where the manifest has newer
                                        // versions, and returns patchJDate from its patchjdate
                                        // entry.
                                        if (!MainUpdateFunction(bEarlyUpdates: true, bJustChecking: false, out bool bEarlyUpdatesApplied, webClient, out bool bRestartRequired, out string patchJDate, out bool bAnotherBiosUpdateNeeded, out bool ecUpdateRequired, out bool bCellUpdated))
                                        {
                                            DeleteWorkingDirectory();
                                            UpdateStatus = Translations.Translate(Translations.StringUpdateErrorApplyingUpdates);
                                            UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                                            parentRk.DeleteSubKey("UpdatesInProgress");
                                            return;
                                        }

                                        // patchJDate is the manifest text plus the four-character
                                        // -Svc suffix, so under 7 characters means the node was
                                        // missing (empty string) or its text was shorter than 3
                                        // characters.
                                        if (patchJDate.Length < 7)
                                        {
                                            LogMessage("Error, did not get OS Patch Version from XML");
                                            DeleteWorkingDirectory();
                                            UpdateStatus = Translations.Translate(Translations.StringUpdateErrorApplyingUpdates);
                                            UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                                            parentRk.DeleteSubKey("UpdatesInProgress");
                                            return;
                                        }

                                        // After EarlyUpdate, Re-activate the license if needed
                                        if (!LicenseIsActive())
                                        {
                                            // Starts the restoration tool without waiting, so the
                                            // rest of the apply pass does not depend on its
                                            // outcome.
                                            ActivateLicense();
                                        }

                                        // When the early pass replaced anything, the running
                                        // binary may be an old one, so the rest of the work is
                                        // handed to a newly started elevated copy with
                                        // -update_now; UpdateAvailable is already 1, so that copy
                                        // starts in download-and-apply mode.
                                        if (bEarlyUpdatesApplied)
                                        {
                                            DeleteWorkingDirectory();

                                            if (!RestartSelf(RESTART_FOR_UPDATES))
                                            {
                                                UpdateStatus = Translations.Translate(Translations.StringUpdateErrorApplyingUpdates);
                                                UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                                                parentRk.DeleteSubKey("UpdatesInProgress");
                                                return;
                                            }

                                            // The status says the app is restarting; the new
                                            // instance carries the update on.
                                            UpdateStatus = Translations.Translate(Translations.StringUpdateRestartingApp);
                                            UpdateButtonMode = UPDATE_BUTTON_MODE.RESTART_NOW;
                                            return;
                                        }

                                        // Main pass: drivers, entries in ST1update.xml, BIOS and
                                        // OS files, with restart, EC and cellular results in the
                                        // out parameters. The PatchJDate stored below is the value
                                        // from the early pass.
                                        if (!MainUpdateFunction(bEarlyUpdates: false, bJustChecking: false, out bool bOSUpdated, webClient, out bRestartRequired, out string osPatchVersion, out bAnotherBiosUpdateNeeded, out ecUpdateRequired, out bCellUpdated))
                                        {
                                            DeleteWorkingDirectory();
                                            UpdateStatus = Translations.Translate(Translations.StringUpdateErrorApplyingUpdates);
                                            UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                                            parentRk.DeleteSubKey("UpdatesInProgress");
                                            return;
                                        }

                                        // Both passes succeeded, so the scratch folder is removed
                                        // before the .bak cleanup.
                                        DeleteWorkingDirectory();

                                        // Removes the .bak files left by the rename step; each
                                        // gets up to 100 attempts 100 ms apart, about 10 seconds,
                                        // for a file that is still locked, and one that will not
                                        // go aborts with an error.
                                        foreach (string fileName in bakFileNames)
                                        {
                                            if (File.Exists(fileName))
                                            {
                                                LogMessage("Deleting " + fileName);
                                                int cnt;
                                                for (cnt = 0; cnt < 100; cnt++)
                                                {
                                                    try
                                                    {
                                                        File.Delete(fileName);
                                                        break;
                                                    }
                                                    catch
                                                    {
                                                        Thread.Sleep(100);
                                                    }
                                                }

                                                if (File.Exists(fileName))
                                                {
                                                    LogMessage("Error deleting " + fileName);
                                                    UpdateStatus = Translations.Translate(Translations.StringUpdateErrorApplyingUpdates);
                                                    UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                                                    parentRk.DeleteSubKey("UpdatesInProgress");
                                                    return;
                                                }
                                            }
                                        }

                                        try
                                        {
                                            // UpdateAvailable stays at 1 when a BIOS needed a
                                            // prerequisite first, so the next start offers the
                                            // second round after the reboot.
                                            if (!bAnotherBiosUpdateNeeded)
                                            {
                                                parentRk.DeleteValue("UpdateAvailable", false);
                                            }
                                            else
                                            {
                                                parentRk.SetValue("UpdateAvailable", 1, RegistryValueKind.DWord);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogMessage("Exception setting UpdateAvailable registry for successful updates: " + ex.Message);
                                        }

                                        // The in-progress marker is removed once all files are in
                                        // place, before the service check.
                                        parentRk.DeleteSubKey("UpdatesInProgress");

                                        // If we updated the Update Service...
                                        bool serviceIsAlreadyRunning = false;
                                        // Three passes over the WMI service list; each exception
                                        // waits one second, and only an exception on the third
                                        // pass is logged.
                                        for (int i = 0; i < 3; i++)
                                        {
                                            try
                                            {
                                                // ... check to see if it's already running...
                                                ManagementClass servicesClass = new ManagementClass("Win32_Service");
                                                ManagementObjectCollection instances = servicesClass.GetInstances();
                                                foreach (ManagementObject instance in instances)
                                                {
                                                    // Exact, case-sensitive match on the service name;
                                                    // the first match ends the scan.
                                                    if (instance["Name"].ToString().Equals(UPDATE_SERVICE_NAME))
                                                    {
                                                        if (instance["State"].ToString().Equals("Running"))
                                                        {
                                                            serviceIsAlreadyRunning = true;
                                                        }
                                                        instance.Dispose();
                                                        break;
                                                    }
                                                    instance.Dispose();
                                                }
                                                instances.Dispose();
                                                servicesClass.Dispose();
                                            }
                                            catch (Exception ex)
                                            {
                                                Thread.Sleep(1000);
                                                if (2 == i)
                                                {
                                                    LogMessage("Exception checking to see if update helper service is running: " + ex.Message);
                                                }
                                            }
                                        }

                                        // ... If it's not already running, start the service
                                        if (!serviceIsAlreadyRunning)
                                        {
                                            // A replaced service is created without being started,
                                            // so it is started here; on failure UpdateAvailable is
                                            // set back to 1 so the update is offered again.
                                            if (!ModifyUpdateService(bStop: false, bUninstall: false, bStart: true))
                                            {
                                                UpdateStatus = Translations.Translate(Translations.StringUpdateErrorApplyingUpdates);
                                                UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                                                try
                                                {
                                                    parentRk.SetValue("UpdateAvailable", 1, RegistryValueKind.DWord);
                                                }
                                                catch (Exception ex)
                                                {
                                                    LogMessage("Exception setting UpdateAvailable registry after failing to update service: " + ex.Message);
                                                }
                                                return;
                                            }
                                        }

                                        try
                                        {
                                            // Set LastChecked while we're at it
                                            DateTime lastChecked = DateTime.UtcNow;
                                            // Stored as a QWORD of UTC ticks, the form LastChecked
                                            // and GetUpdateConfig read; PatchJDate keeps its -Svc
                                            // suffix, which the manifest comparison removes with
                                            // Split('-').
                                            parentRk.SetValue("LastCheckedTicks", lastChecked.Ticks, RegistryValueKind.QWord);
                                            parentRk.SetValue("PatchJDate", patchJDate);
                                            // Both view model refreshes follow the registry writes
                                            // so they read the new values.
                                            _uvm.UpdatePatchOsVersion();
                                            _uvm.UpdateLastCheckedText();
                                        }
                                        catch (Exception ex)
                                        {
                                            LogMessage("Exception setting registry for successful updates: " + ex.Message);
                                        }

                                        // Notifications are cleared before the final mode is
                                        // chosen, without waiting.
                                        ClearNotifications(/*wait*/false);

                                        // Final mode, most demanding first: a cellular driver
                                        // update with a pending EC update needs a power-off, a
                                        // cellular update alone a reboot, then an EC update a
                                        // power-off, then any other restart need a reboot, and
                                        // otherwise success.
                                        if (bCellUpdated)
                                        {
                                            if (ecUpdateRequired)
                                            {
                                                LogMessage("A power-off is required to finish updating the EC, after cellular fimware update is complete.");
                                                UpdateStatus = Translations.Translate(Translations.StringUpdateCellShutdown);
                                                UpdateButtonMode = UPDATE_BUTTON_MODE.POWER_OFF_NOW;
                                            }
                                            else
                                            {
                                                LogMessage("A reboot is required to finish updates, after cellular firmware update is complete.");
                                                UpdateStatus = Translations.Translate(Translations.StringUpdateCellReboot);
                                                UpdateButtonMode = UPDATE_BUTTON_MODE.RESTART_NOW;
                                            }
                                        }
                                        else if (ecUpdateRequired)
                                        {
                                            LogMessage("A power-off is required to finish updating the EC");
                                            UpdateStatus = Translations.Translate(Translations.StringUpdatePowerOffRequired);
                                            UpdateButtonMode = UPDATE_BUTTON_MODE.POWER_OFF_NOW;
                                        }
                                        else if (bRestartRequired)
                                        {
                                            LogMessage("A reboot is required to finish updates");
                                            UpdateStatus = Translations.Translate(Translations.StringUpdateRestartRequired);
                                            UpdateButtonMode = UPDATE_BUTTON_MODE.RESTART_NOW;
                                        }
                                        else
                                        {
                                            LogMessage("Update successful");
                                            UpdateStatus = Translations.Translate(Translations.StringUpdateUpdateSuccessful);
                                            UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    case UPDATE_BUTTON_MODE.RESTART_NOW:
                        {
                            // Waits up to 30 seconds for the helper to clear notifications before
                            // the reboot ends everything.
                            ClearNotifications(/*wait*/true);

                            Process process = new Process();
                            process.StartInfo.CreateNoWindow = true;
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.RedirectStandardOutput = true;
                            process.StartInfo.RedirectStandardError = true;
                            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            process.StartInfo.FileName = "shutdown.exe";
                            // shutdown.exe -r -t 0 reboots at once; if the tool fails to start or
                            // does not exit within 10 seconds the normal check button returns.
                            process.StartInfo.Arguments = "-r -t 0";
                            if (!process.Start() || !process.WaitForExit(/*milliseconds*/10000))
                            {
                                LogMessage("Error rebooting");
                                UpdateStatus = Translations.Translate(Translations.StringUpdateErrorApplyingUpdates);
                                UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                            }
                            process.Dispose();
                        }
                        break;

                    case UPDATE_BUTTON_MODE.POWER_OFF_NOW:
                        {
                            // Same wait as for a reboot, before the power-off.
                            ClearNotifications(/*wait*/true);

                            Process process = new Process();
                            process.StartInfo.CreateNoWindow = true;
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.RedirectStandardOutput = true;
                            process.StartInfo.RedirectStandardError = true;
                            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            process.StartInfo.FileName = "shutdown.exe";
                            // -s -t 0 powers off instead of rebooting; this mode is chosen when an
                            // EC update is pending.
                            process.StartInfo.Arguments = "-s -t 0";
                            if (!process.Start() || !process.WaitForExit(/*milliseconds*/10000))
                            {
                                LogMessage("Error powering off");
                                UpdateStatus = Translations.Translate(Translations.StringUpdateErrorApplyingUpdates);
                                UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                            }
                            process.Dispose();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception removes the scratch folder and reports a check error,
                // also during an apply pass.
                LogMessage("Exception in update thread: " + ex.Message);

                DeleteWorkingDirectory();
                UpdateStatus = Translations.Translate(Translations.StringUpdateErrorCheckingForUpdates);
                UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
            }
        }

        /// <summary>
        /// Runs PowerShell to query SoftwareLicensingProduct for the fixed application ID with a
        /// partial product key, and treats a trimmed output of exactly 1 as licensed. Empty output,
        /// an error text or several matching rows on separate lines all read as not licensed.
        /// Standard output is read to the end before WaitForExit so a full pipe cannot stall the
        /// child.
        /// </summary>
        private bool LicenseIsActive()
        {
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-Command \"(Get-CimInstance -Query \\\"SELECT LicenseStatus FROM SoftwareLicensingProduct WHERE ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL\\\").LicenseStatus\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (Process process = new Process())
            {
                process.StartInfo = psi;
                process.Start();

                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();

                return output == "1";
            }
        }

        /// <summary>
        /// Looks for the restoration tool relative to the current working directory and starts it
        /// elevated through the shell without waiting; when the file is absent nothing happens.
        /// </summary>
        private void ActivateLicense()
        {
            if (!File.Exists("MAK Restoration.exe"))
            {
                return;
            }

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "MAK Restoration.exe",
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Verb = "runas"
            };

            Process.Start(psi);
        }

        /// <summary>
        /// Runs slmgr.vbs from the fixed System32 path under cscript with the given arguments and
        /// returns its standard output; standard error is redirected but not read.
        /// </summary>
        private string ExecuteSlmgrCommand(string arguments)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = "cscript.exe";
                process.StartInfo.Arguments = $"C:\\Windows\\system32\\slmgr.vbs {arguments}";
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();

                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// The field is cleared only after a successful delete, so a failed delete keeps the path
        /// and a later call tries again; an empty path means there is nothing to remove.
        /// </summary>
        private void DeleteWorkingDirectory()
        {
            if (!this.workingDirectory.Equals(""))
            {
                try
                {
                    Directory.Delete(this.workingDirectory, true);
                    this.workingDirectory = "";
                }
                catch (Exception ex)
                {
                    LogMessage("Exception deleting working directory " + this.workingDirectory + ".  " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Launches ST1AppUpdateHelper.exe -clear from the install folder with no window; bWait
        /// true waits up to 30 seconds, false returns at once. Failures are only logged, so callers
        /// carry on either way.
        /// </summary>
        private void ClearNotifications(bool bWait)
        {
            try
            {
                Process process = new Process();
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.FileName = Path.Combine(sytaDortemsFolder, "ST1AppUpdateHelper.exe");
                process.StartInfo.Arguments = "-clear";

                if (!process.Start())
                {
                    LogMessage("Error clearing update notification");
                }

                if (bWait)
                {
                    process.WaitForExit(/*milliseconds*/30000);
                }
                process.Dispose();
            }
            catch (Exception ex)
            {
                LogMessage("Exception launching ST1AppUpdateHelper.exe -clear: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a custom control code to the update service through the service controller;
        /// Windows only accepts codes 128 to 255 as custom commands, and a stopped or missing
        /// service raises an exception that is logged rather than passed on.
        /// </summary>
        private void SendCustomMessageToService(int command)
        {
            try
            {
                ServiceController updateSvc = new ServiceController(UPDATE_SERVICE_NAME);
                Stopwatch sw = Stopwatch.StartNew();
                updateSvc.ExecuteCommand(command);
                sw.Stop();
            }
            catch (Exception ex)
            {
                LogMessage("Exception sending command to update helper service: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads UpdateFlags with Convert.ToInt32 and casts to uint, keeping a DWORD's bit pattern;
        /// a missing value leaves updateFlags as it was, and errors are ignored.
        /// </summary>
        private void RefreshUpdateFlags()
        {
            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DorneBex", false);
                if (rk != null)
                {
                    Object oUpdateFlags = rk.GetValue("UpdateFlags");
                    if (oUpdateFlags != null)
                    {
                        int iUpdateFlags = Convert.ToInt32(oUpdateFlags);
                        this.updateFlags = (uint) iUpdateFlags;
                    }
                    rk.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs one pass over the manifests and reports through its out parameters, all reset first
        /// so each return leaves them defined. bEarlyUpdates true loads only
        /// ST1AppDeviceSettings.xml; false loads the OS-type file list, the model's BIOS list and
        /// ST1update.xml, checks drivers first and ends with BIOS and OS files. bJustChecking true
        /// returns true at the first needed item; false applies items and needs a webClient and an
        /// existing workingDirectory. Returns false on any failure.
        /// </summary>
        private bool MainUpdateFunction(bool bEarlyUpdates, bool bJustChecking, out bool bUpdateNeeded, WebClient webClient, out bool bRestartRequired, out string patchJDate, out bool bAnotherBiosUpdateNeeded, out bool bEcUpdatePending, out bool bCellUpdated)
        {
            bUpdateNeeded = false;
            bRestartRequired = false;
            patchJDate = "";
            bAnotherBiosUpdateNeeded = false;
            bEcUpdatePending = false;
            bCellUpdated = false;

            try
            {
                // Three documents; only xmlDoc is loaded in the early pass, which is why the BIOS
                // and OS loops at the end sit inside the non-early branch.
                XmlDocument xmlDoc = new XmlDocument();
                XmlDocument osXmlDoc = new XmlDocument();
                XmlDocument biosXmlDoc = new XmlDocument();
                bool isMesaCore = false;

                // XmlDocument.Load accepts a URL and fetches it through its default resolver.
                if (bEarlyUpdates)
                {
                    // ST1AppDeviceSettings.xml
                    xmlDoc.Load(updateUrlBase + "ST1AppDeviceSettings.xml");
                }
                else
                {
                    // OSType from the vendor key chooses the OS file list; its spaces are removed,
                    // so a value "A B" loads AB_OS.xml.
                    string OSType = "MesaPro";
                    try
                    {
                        using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DorneBex", false))
                        {
                            if (rk != null)
                            {
                                object objOSType = rk.GetValue("OSType");
                                if ((null != objOSType) && typeof(string) == objOSType.GetType())
                                {
                                    OSType = (string)objOSType;
                                }
                            }
                        }
                    }
                    catch { }

                    // We create MESA-PRO as the default product type, we exchange "OS Type" depending on the original machine unfortunately.
                    //  MESA-CORE machines are much older, and had no test machine at the time.  This switch is still needed because
                    //  sometimes the OS/OS Type have been overwritten in the wild.
                    OSType = OSType.Replace(" ", "");
                    try
                    {
                        // XmlDocument.Load raises WebException when the server cannot return the
                        // file, so an OS type without its own list falls back to the default list.
                        osXmlDoc.Load(updateUrlBase + OSType + "_OS.xml");
                    }
                    catch (WebException)
                    {
                        // Force MESA-PRO if the server doesn't have info specific to the OS Type
                        osXmlDoc.Load(updateUrlBase + "MesaPro_OS.xml");
                    }

                    // The WMI Model string, spaces removed, names the BIOS list; only the first
                    // Win32_ComputerSystem instance is read, and a WMI failure ends the pass.
                    string productType = "MesaPro";
                    try
                    {
                        ManagementClass servicesClass = new ManagementClass("Win32_ComputerSystem");
                        ManagementObjectCollection instances = servicesClass.GetInstances();
                        foreach (ManagementObject instance in instances)
                        {
                            productType = instance["Model"].ToString();
                            instance.Dispose();
                            break;
                        }
                        instances.Dispose();
                        servicesClass.Dispose();
                    }
                    catch (Exception ex)
                    {
                        LogMessage("Exception getting product type: " + ex.Message);
                        return false;
                    }
                    productType = productType.Replace(" ", "");

                    // This model value loads no BIOS list and sets the flag that skips the BIOS
                    // loop below.
                    if (productType.Equals("SELVELIA-OS-Build"))
                    {
                        // Don't need to download anything for this one, it's a fake for the export update README file.
                        isMesaCore = true;
                    }
                    else
                    {
                        // The BIOS list is the model name followed by _BIOS.xml; a model without a
                        // list throws WebException and fails the pass, since only the OS list has
                        // a fallback.
                        biosXmlDoc.Load(updateUrlBase + productType + "_BIOS.xml");
                    }

                    // ST1update.xml
                    xmlDoc.Load(updateUrlBase + "ST1update.xml");
                }
                
                // Drivers are checked before the node loop because MainUpdateFunction_CheckDrivers
                // appends up_to_date elements to the in-memory driver nodes, and the driver branch
                // below only installs nodes left unmarked.
                if (!bEarlyUpdates)
                {
                    if (!MainUpdateFunction_CheckDrivers(bJustChecking, xmlDoc, out bool bDriverUpdateNeeded))
                    {
                        return false;
                    }

                    if (bDriverUpdateNeeded)
                    {
                        bUpdateNeeded = true;
                        if (bJustChecking)
                        {
                            return true;
                        }
                    }
                }

                // Nodes are handled in document order, so manifest order is the order items are
                // applied; a node missing its type or name attribute throws and ends the pass.
                foreach (XmlNode xmlNode in xmlDoc.SelectNodes(@"root/data"))
                {
                    string type = xmlNode.Attributes["type"].Value;
                    string name = xmlNode.Attributes["name"].Value;

                    // patchjdate entries install nothing; they stop the pass when the device's
                    // image is newer than the update files.
                    if (type.Equals("patchjdate"))
                    {
                        XmlNode patchNode = xmlNode.SelectSingleNode("value");
                        if (null == patchNode)
                        {
                            // A node without a value element is skipped, leaving patchJDate empty
                            // unless another patchjdate node follows.
                            continue;
                        }

                        // append -Svc so we can tell from the front end if it's the real Service installed build or not
                        patchJDate = patchNode.InnerText + "-Svc";
              
                        uint buildJDate = 0;
                        uint patchedBuildJDate = 0;
                        // Build values are read from the 64-bit registry view; BuildJDate defaults
                        // to "0", and a stored PatchJDate such as "12345-Svc" is cut at the dash
                        // to give 12345. A value that is not a string makes the cast throw and
                        // fails the pass.
                        using (RegistryKey hklmKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                        {
                            using (RegistryKey rootKey = hklmKey.OpenSubKey(@"SOFTWARE\DorneBex"))
                            {
                                if(rootKey != null)
                                {
                                    buildJDate = UInt32.Parse((string)rootKey.GetValue("BuildJDate", "0"));
                                    patchedBuildJDate = UInt32.Parse(((string)rootKey.GetValue("PatchJDate", "0")).Split('-')[0]);
                                }
                            }
                        }

                        // Also catches an empty value element: its text plus -Svc is only 4
                        // characters.
                        if (patchJDate.Length < 7)
                        {
                            LogMessage("Error, did not get OS Patch Version from XML");
                            UpdateStatus = Translations.Translate(Translations.StringUpdateErrorCheckingForUpdates);
                            UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                            return false;
                        }

                        // With manifest text "12345", patchJDate is "12345-Svc" and the split
                        // yields 12345; a non-numeric value throws and fails the pass.
                        uint downloadJDate = UInt32.Parse(patchJDate.Split('-')[0]);

                        // Stops when the device's build is above the manifest's value, for example
                        // build 200 against 150, so older files are not put over a newer image;
                        // the same holds for the patched build below.
                        if (buildJDate > downloadJDate)
                        {
                            LogMessage("Error, the OS version of this device is newer than the available update files.");
                            UpdateStatus = Translations.Translate(Translations.StringUpdateErrorCheckingForUpdates);
                            UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                            return false;
                        }

                        if (patchedBuildJDate > downloadJDate)
                        {
                            LogMessage("Error, the OS Patch version of this device is newer than the available update files.");
                            UpdateStatus = Translations.Translate(Translations.StringUpdateErrorCheckingForUpdates);
                            UpdateButtonMode = UPDATE_BUTTON_MODE.CHECK_FOR_UPDATES;
                            return false;
                        }
                    }
                    else if (type.Equals("driver"))
                    {
                        // Nodes marked by MainUpdateFunction_CheckDrivers are skipped; in a
                        // check-only main pass that helper has already returned on the first
                        // unmarked driver, so an unmarked one here counts as an error.
                        XmlNode uptodateNode = xmlNode.SelectSingleNode("up_to_date");
                        if ((null == uptodateNode) || !uptodateNode.InnerText.Equals("true"))
                        {
                            // device_name must exist on any driver node that is not up to date, or
                            // this lookup throws.
                            LogMessage(xmlNode.SelectSingleNode("device_name").InnerText + " has an update");

                            if (bJustChecking)
                            {
                                LogMessage("Error, did not expect to be here...");
                                return false;
                            }

                            // One failed driver fails the whole pass, leaving drivers installed
                            // before it in place.
                            if (!MainUpdateFunction_UpdateDriver(xmlNode, webClient, out bool bResetRequired, out bool bSierraUpdated))
                            {
                                return false;
                            }

                            // Restart needs collect with |=, so a later driver cannot clear an
                            // earlier one's need; a cellular driver install sets bCellUpdated.
                            bRestartRequired |= bResetRequired;
                            if (bSierraUpdated)
                            {
                                bCellUpdated = true;
                            }
                        }
                        continue;
                    }
                    else if (type.Equals("app") ||
                             type.Equals("dll") ||
                             type.Equals("service"))
                    {
                        // app, dll and service nodes share one helper that compares file versions
                        // and, in apply mode, swaps the file.
                        if (!MainUpdateFunction_CheckOrUpdateApp(bJustChecking, xmlNode, webClient, out bool bApplicationUpdated))
                        {
                            return false;
                        }

                        // In apply mode the loop keeps going after an update, so every entry is
                        // processed in one pass.
                        if (bApplicationUpdated)
                        {
                            bUpdateNeeded = true;
                            if (bJustChecking)
                            {
                                return true;
                            }
                        }

                        continue;
                    }
                    else if (type.Equals("file"))
                    {
                        // Plain file entries here use the same presence check as the OS list.
                        if (!ProcessUpdateToFile(webClient, xmlNode, bJustChecking, out bool bFileUpdated))
                        {
                            return false;
                        }

                        if (bFileUpdated)
                        {
                            bUpdateNeeded = true;
                            if (bJustChecking)
                            {
                                return true;
                            }
                        }
                    }
                    else if (type.Equals("registry") || type.Equals("command"))
                    {
                        // registry nodes write a value and command nodes run a program; both
                        // report whether a change was made and whether it needs a reboot.
                        if (!MainUpdateFunction_CheckRegistry(bJustChecking, xmlNode, out bool bRegistryModified, out bool bRestart))
                        {
                            return false;
                        }
                        if (bRegistryModified)
                        {
                            bUpdateNeeded = true;
                            if (bJustChecking)
                            {
                                return true;
                            }
                        }
                        // bRestart is only set after a change, so check-only passes never add to
                        // bRestartRequired here.
                        bRestartRequired |= bRestart;
                    }
                    else if (type.Equals("ec"))
                    {
                        // special handling for app downloads with execution
                        string[] xmlEcVersion = xmlNode.SelectSingleNode("version").InnerText.Split('.');
                        // The manifest EC version must be exactly major.minor with both parts
                        // numeric, for example "3.20".
                        if (xmlEcVersion.Length != 2 || !Int32.TryParse(xmlEcVersion[0], out Int32 xmlEcMajor) || !Int32.TryParse(xmlEcVersion[1], out Int32 xmlEcMinor))
                        {
                            LogMessage("Error with xml EC version");
                            return false;
                        }

                        Int32 curEcMajor = -1;
                        Int32 curEcMinor = -1;

                        // The native value packs major in the high byte and minor in the low byte:
                        // 0x0314 gives 3 and 20, which matches "3.20". If the query fails both
                        // stay -1, so any manifest version counts as newer.
                        if (NativeDllInfo.GetEcVersion(out UInt16 ecVersion))
                        {
                            curEcMajor = (ecVersion >> 8) & 0xFF;
                            curEcMinor = (ecVersion >> 0) & 0xFF;
                        }

                        if ((xmlEcMajor == curEcMajor) && (xmlEcMinor == curEcMinor))
                        {
                            LogMessage("EC is up to date");
                        }
                        else if ((xmlEcMajor > curEcMajor) || ((xmlEcMajor == curEcMajor) && (xmlEcMinor > curEcMinor)))
                        {
                            LogMessage("The EC is out of date");
                            bUpdateNeeded = true;
                            if (bJustChecking)
                            {
                                return true;
                            }
                            // The archive is name.zip in the working folder and must hold name.exe
                            // at its top level.
                            string fileName = Path.Combine(workingDirectory, name + ".zip");
                            if (!DownloadFile(webClient, xmlNode, fileName))
                            {
                                return false;
                            }
                            // This ExtractToDirectory overload throws if a file it would write
                            // already exists, and the outer catch turns that into a failed pass.
                            ZipFile.ExtractToDirectory(fileName, workingDirectory);
                            string exeFileName = Path.Combine(workingDirectory, name) + ".exe";
                            if (!File.Exists(exeFileName))
                            {
                                LogMessage("Error extracting EC update file: " + exeFileName);
                                return false;
                            }

                            // The EC updater runs with -noreboot and only exit code 1 counts as
                            // success; any other code, including a user cancel, fails the pass.
                            // Success sets bEcUpdatePending, which later selects the power-off
                            // button.
                            Process process = new Process();
                            process.StartInfo.FileName = exeFileName;
                            process.StartInfo.Arguments = "-noreboot";
                            if (!process.Start())
                            {
                                LogMessage("Error starting EC update file: " + exeFileName);
                                return false;
                            }
                            LogMessage("Waiting for EC update app to finish");
                            process.WaitForExit();
                            int exitVal = process.ExitCode;
                            process.Dispose();
                            if (1 != exitVal)
                            {
                                LogMessage("Error running EC updater app, or user cancelled");
                                return false;
                            }
                            bEcUpdatePending = true;
                        }
                        else
                        {
                            LogMessage("The EC version on this device is newer than the update files.");
                            // D2 pads the minor part to two digits, so minor 5 prints as 05.
                            LogMessage("Current Version: " + curEcMajor.ToString() + "." + curEcMinor.ToString("D2"));
                            LogMessage("Update Version: " + xmlEcMajor.ToString() + "." + xmlEcMinor.ToString("D2"));
                        }
                    }
                    else if (type.Equals("installer"))
                    {
                        // Special NOT match and NOT install case for USB adaptor
                        XmlNode onlyIfPresentNode = xmlNode.SelectSingleNode("only_if_present");
                        XmlNode wow6432Node = xmlNode.SelectSingleNode("wow6432node");
                        string displayName = xmlNode.SelectSingleNode("display_name").InnerText;
                        string displayVersion = xmlNode.SelectSingleNode("display_version").InnerText;

                        string curVersionStr = "";

                        string prefix;
                        if (wow6432Node != null)
                        {
                            prefix = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                        }
                        else
                        {
                            prefix = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                        }

                        // Get current version from registry
                        using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(prefix, false))
                        {
                            if (rk != null)
                            {
                                foreach (string rkName in rk.GetSubKeyNames())
                                {
                                    using (RegistryKey subRk = rk.OpenSubKey(rkName))
                                    {
                                        if (subRk != null)
                                        {
                                            object objDisplayName = subRk.GetValue("DisplayName");
                                            if ((null != objDisplayName) && typeof(string) == objDisplayName.GetType())
                                            {
                                                if (displayName.Equals((string)objDisplayName))
                                                {
                                                    object objDisplayVersion = subRk.GetValue("DisplayVersion");
                                                    if ((null != objDisplayVersion) && typeof(string) == objDisplayVersion.GetType())
                                                    {
                                                        curVersionStr = (string)objDisplayVersion;
                                                    }

                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        bool needsUpdating = false;

                        // Not installed: without only_if_present it is installed fresh; with it,
                        // nothing is done and nothing is logged.
                        if (curVersionStr.Equals(""))
                        {
                            if (onlyIfPresentNode == null)
                            {
                                LogMessage(displayName + " is not currently installed");
                                needsUpdating = true;
                            }
                        }
                        else
                        {
                            // Parts are compared left to right as integers; differing part counts
                            // or a non-numeric part count as out of date. Example: installed
                            // 1.2.10 against 1.3.0 stops at the second part (3 > 2) and updates,
                            // while 1.2 against 1.2.0 updates because the counts differ.
                            string[] curVersions = curVersionStr.Split('.');
                            string[] xmlVersions = displayVersion.Split('.');
                            if (curVersions.Length != xmlVersions.Length || curVersions.Length < 1)
                            {
                                // Corrupt version strings, just assume out-of-date
                                needsUpdating = true;
                                LogMessage(displayName + " is out of date");
                            }
                            else
                            {
                                bool foundNewerInstalledVersion = false;
                                for (int i = 0; i < curVersions.Length; i++)
                                {
                                    if (Int32.TryParse(curVersions[i], out int curVersion) && Int32.TryParse(xmlVersions[i], out int xmlVersion))
                                    {
                                        if (xmlVersion > curVersion)
                                        {
                                            needsUpdating = true;
                                            LogMessage(displayName + " is out of date");
                                            break;
                                        }
                                        else if (xmlVersion < curVersion)
                                        {
                                            LogMessage(displayName + " is newer than the update files.");
                                            foundNewerInstalledVersion = true;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // Corrupt version strings, just assume out-of-date
                                        needsUpdating = true;
                                        LogMessage(displayName + " is out of date");
                                        break;
                                    }
                                }

                                if (!needsUpdating && !foundNewerInstalledVersion)
                                {
                                    LogMessage(displayName + " is up to date");
                                }
                            }
                        }

                        if (needsUpdating)
                        {
                            bUpdateNeeded = true;
                            if (bJustChecking)
                            {
                                return true;
                            }

                            // special handling for app downloads with execution
                            XmlNode extractionNode = xmlNode.SelectSingleNode("use_temp_for_extraction");
                            string extractionDir;
                            if (extractionNode != null)
                            {
                                extractionDir = Path.Combine(windowsFolder, "Temp", Guid.NewGuid().ToString());
                                Directory.CreateDirectory(extractionDir);
                            }
                            else
                            {
                                extractionDir = this.workingDirectory;
                            }

                            try
                            {
                                string fileName = Path.Combine(extractionDir, name + ".zip");
                                if (!DownloadFile(webClient, xmlNode, fileName))
                                {
                                    return false;
                                }
                                // After extraction the archive must hold name followed by the
                                // extension element's value at its top level.
                                ZipFile.ExtractToDirectory(fileName, extractionDir);
                                string extension = xmlNode.SelectSingleNode("extension").InnerText;
                                string exeFileName = Path.Combine(extractionDir, name + "." + extension);
                                if (!File.Exists(exeFileName))
                                {
                                    LogMessage("Error extracting " + displayName + " installer");
                                    return false;
                                }

                                // The installer starts with no arguments and is waited on with no
                                // time limit; only exit code 0 counts as success.
                                Process process = new Process();
                                process.StartInfo.FileName = exeFileName;
                                if (!process.Start())
                                {
                                    LogMessage("Error starting " + displayName + " installer");
                                    return false;
                                }
                                LogMessage("Waiting for " + displayName + " installer to finish");
                                process.WaitForExit();
                                int exitVal = process.ExitCode;
                                process.Dispose();
                                if (exitVal != 0)
                                {
                                    LogMessage("Error updating " + displayName);
                                    return false;
                                }
                                LogMessage("Success updating " + displayName);
                            }
                            finally
                            {
                                // Only the temporary folder is removed here; the working folder is
                                // left for UpdateThread to delete.
                                if (extractionNode != null)
                                {
                                    try
                                    {
                                        Directory.Delete(extractionDir, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogMessage("Exception deleting working directory " + extractionDir + ".  " + ex.Message);
                                    }
                                }
                            }
                        }
                    }
                }

                // BIOS and OS file checks belong to the main pass only.
                if (!bEarlyUpdates)
                {
                    // Get Current BIOS Version
                    string biosVersion = "0.0";
                    try
                    {
                        ManagementClass servicesClass = new ManagementClass("Win32_BIOS");
                        ManagementObjectCollection instances = servicesClass.GetInstances();
                        foreach (ManagementObject instance in instances)
                        {
                            biosVersion = instance["SMBIOSBIOSVersion"].ToString();
                            instance.Dispose();
                            break;
                        }
                        instances.Dispose();
                        servicesClass.Dispose();
                    }
                    catch (Exception ex)
                    {
                        LogMessage("Exception checking BIOS version: " + ex.Message);
                        return false;
                    }

                    // Parses the current version as major.minor, keeping only the leading digits
                    // of a minor with letters. Example: "1.07A" gives major 1 and minor 7; "1.A07"
                    // leaves an empty minor and fails; a single-part version leaves both at -1 and
                    // fails below.
                    string[] curBios = biosVersion.Split('.');
                    Int32 curBiosMajor = -1, curBiosMinor = -1;
                    if (curBios.Length >= 2 && Int32.TryParse(curBios[0], out Int32 tmpVal))
                    {
                        curBiosMajor = tmpVal;

                        if (Int32.TryParse(curBios[1], out Int32 tmpVal2))
                        {
                            curBiosMinor = tmpVal2;
                        }
                        else
                        {
                            // Minor may have letters attached
                            string curBiosMinorStr = curBios[1];
                            for (int i = 0; i < curBiosMinorStr.Length; i++)
                            {
                                if((curBiosMinorStr[i] < '0') || (curBiosMinorStr[i] > '9'))
                                {
                                    curBiosMinorStr = curBiosMinorStr.Substring(0, i);
                                    break;
                                }
                            }

                            if (Int32.TryParse(curBiosMinorStr, out Int32 tmpVal3))
                            {
                                curBiosMinor = tmpVal3;
                            }
                            else
                            {
                                LogMessage("Error, unable to parse current BIOS minor version: " + biosVersion);
                                return false;
                            }
                        }
                    }

                    // Both parts must parse; the pass fails rather than compare against an unknown
                    // version.
                    if (curBiosMajor < 0 || curBiosMinor < 0)
                    {
                        LogMessage("Error, unable to parse current BIOS version: " + biosVersion);
                        return false;
                    }

                    bool biosNeedsUpdating = false;

                    // At most one BIOS image is flashed per pass: biosNeedsUpdating is set after
                    // the first successful flash and later bios nodes are not looked at.
                    if (!isMesaCore)
                    {
                        foreach (XmlNode xmlNode in biosXmlDoc.SelectNodes(@"root/data"))
                        {
                            string type = xmlNode.Attributes["type"].Value;
                            string name = xmlNode.Attributes["name"].Value;

                            if (type.Equals("bios") && !biosNeedsUpdating)
                            {
                                Int32 bmaj = -1;
                                Int32 bmin = -1;

                                string buVer = xmlNode.SelectSingleNode("version").InnerText;
                                curBios = buVer.Split('.');
                                if (curBios.Length == 2 &&
                                    Int32.TryParse(curBios[0], out tmpVal) &&
                                    Int32.TryParse(curBios[1], out Int32 tmpVal2))
                                {
                                    bmaj = tmpVal;
                                    bmin = tmpVal2;
                                }

                                if (bmaj < 0 || bmin < 0)
                                {
                                    LogMessage("Error with BIOS version in update xml");
                                    return false;
                                }

                                // The manifest version is also strictly major.minor; an entry
                                // applies when its major is higher, or the majors match and its
                                // minor is higher.
                                if ((bmaj > curBiosMajor) || ((bmaj == curBiosMajor) && (bmin > curBiosMinor)))
                                {
                                    XmlNode preqBiosNode = xmlNode.SelectSingleNode("prerequisite_version");
                                    if (preqBiosNode != null)
                                    {
                                        Int32 pmaj = -1;
                                        Int32 pmin = -1;

                                        string preqVer = preqBiosNode.InnerText;
                                        curBios = preqVer.Split('.');
                                        if (curBios.Length == 2 &&
                                            Int32.TryParse(curBios[0], out tmpVal) &&
                                            Int32.TryParse(curBios[1], out tmpVal2))
                                        {
                                            pmaj = tmpVal;
                                            pmin = tmpVal2;
                                        }

                                        if (pmaj < 0 || pmin < 0)
                                        {
                                            LogMessage("Error with prerequisite BIOS version in update xml");
                                            return false;
                                        }

                                        // Below the prerequisite, this node is skipped,
                                        // bAnotherBiosUpdateNeeded is set, and a later node may
                                        // still match. Example: at 1.5, a node 1.9 needing 1.7 is
                                        // skipped, then a later node 1.7 with no prerequisite is
                                        // flashed; UpdateThread keeps UpdateAvailable set so 1.9
                                        // is offered after the reboot.
                                        if ((curBiosMajor < pmaj) ||
                                            ((curBiosMajor == pmaj) && (curBiosMinor < pmin)))
                                        {
                                            LogMessage("BIOS is out of date.  Current Version is " + biosVersion + ".  Version " + buVer + " is available, but " + preqVer + " is required first.");
                                            // We still need to check all nodes so we don't lose track of additional bios updates, we just wouldn't get to one of them
                                            // and we need another round (which requires a reboot back into Windows).
                                            bAnotherBiosUpdateNeeded = true;
                                            continue;
                                        }
                                    }

                                    LogMessage("BIOS is out of date.  Current version is " + biosVersion + ".  Version " + buVer + " is available.");
                                    bUpdateNeeded = true;
                                    if (bJustChecking)
                                    {
                                        return true;
                                    }
                                    // The archive is name.zip and must hold name.exe, as for the
                                    // EC updater.
                                    string fileName = Path.Combine(workingDirectory, name + ".zip");
                                    if (!DownloadFile(webClient, xmlNode, fileName))
                                    {
                                        return false;
                                    }
                                    ZipFile.ExtractToDirectory(fileName, workingDirectory);
                                    string exeFileName = Path.Combine(workingDirectory, name) + ".exe";
                                    if (!File.Exists(exeFileName))
                                    {
                                        LogMessage("Error extracting BIOS update file: " + exeFileName);
                                        return false;
                                    }

                                    // Same contract as the EC updater, -noreboot with exit code 1
                                    // for success; a successful flash always requires a restart.
                                    Process process = new Process();
                                    process.StartInfo.FileName = exeFileName;
                                    process.StartInfo.Arguments = "-noreboot";
                                    if (!process.Start())
                                    {
                                        LogMessage("Error starting BIOS update file: " + exeFileName);
                                        return false;
                                    }
                                    LogMessage("Waiting for BIOS update app to finish");
                                    process.WaitForExit();
                                    int exitVal = process.ExitCode;
                                    process.Dispose();
                                    if (1 != exitVal)
                                    {
                                        LogMessage("Error running BIOS updater app, or user cancelled");
                                        return false;
                                    }
                                    bRestartRequired = true;
                                    biosNeedsUpdating = true;
                                }
                            }
                        }
                    }

                    // OS list entries are either plain files, checked by presence, or XML files,
                    // checked by their version attribute.
                    foreach (XmlNode xmlNode in osXmlDoc.SelectNodes(@"root/data"))
                    {
                        string type = xmlNode.Attributes["type"].Value;
                        if (type.Equals("file"))
                        {
                            if (!ProcessUpdateToFile(webClient, xmlNode, bJustChecking, out bool bFileUpdated))
                            {
                                return false;
                            }

                            if (bFileUpdated)
                            {
                                bUpdateNeeded = true;
                                if (bJustChecking)
                                {
                                    return true;
                                }
                            }
                        }
                        else if (type.Equals("xml"))
                        {
                            if (!ProcessUpdateToXmlFile(webClient, xmlNode, bJustChecking, out bool bXmlUpdated))
                            {
                                return false;
                            }

                            if (bXmlUpdated)
                            {
                                bUpdateNeeded = true;
                                if (bJustChecking)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (WebException)
            {
                LogMessage("Error checking for updates.  Please check your internet connection");
                return false;
            }
            catch (Exception ex)
            {
                LogMessage("Exception checking for updates: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Treats an existing destination file as up to date with no version check, so a new
        /// version must come with a new file_name. When it is missing, stale files matching
        /// search_pattern and the optional old_file_name are counted for the log, then in apply
        /// mode deleted before the zip is fetched and the extracted file is moved into place.
        /// </summary>
        private bool ProcessUpdateToFile(WebClient webClient, XmlNode xmlNode, bool bJustChecking, out bool bUpdateNeeded)
        {
            bUpdateNeeded = false;

            // name, directory, file_name and search_pattern are required; a missing element throws
            // here and fails the pass through MainUpdateFunction's catch.
            string name = xmlNode.Attributes["name"].Value;
            string destinationFolder = xmlNode.SelectSingleNode("directory").InnerText;
            string destinationFileName = xmlNode.SelectSingleNode("file_name").InnerText;
            string oldTmpSearchPattern = xmlNode.SelectSingleNode("search_pattern").InnerText;
            XmlNode oldFileNameNode = xmlNode.SelectSingleNode("old_file_name");

            if (!File.Exists(Path.Combine(destinationFolder, destinationFileName)))
            {
                string oldFileName = "";
                IEnumerable<string> filesToDelete = null;
                if (Directory.Exists(destinationFolder))
                {
                    // A lazy enumeration: it is walked once to count and again to delete, each
                    // walk reading the folder afresh.
                    filesToDelete = Directory.EnumerateFiles(destinationFolder, oldTmpSearchPattern);
                    int filesToDeleteCount = 0;
                    if (oldFileNameNode != null)
                    {
                        oldFileName = Path.Combine(destinationFolder, oldFileNameNode.InnerText);
                        if (File.Exists(oldFileName))
                        {
                            filesToDeleteCount++;
                        }
                    }

                    // Example: destination Manual_v2.pdf is missing and the folder holds
                    // Manual_v1.pdf, matching Manual_*.pdf, with no old_file_name; the count is 1
                    // and the entry is logged as out of date.
                    foreach (string fileName in filesToDelete)
                    {
                        filesToDeleteCount++;
                    }

                    if (filesToDeleteCount == 0)
                    {
                        LogMessage(name + " is missing");
                    }
                    else if (filesToDeleteCount == 1)
                    {
                        LogMessage(name + " is out of date");
                    }
                    else
                    {
                        LogMessage(name + " is out of date.  Warning, found multiple matching files that will be removed.");
                    }
                }
                else
                {
                    LogMessage(name + " is missing");
                }

                bUpdateNeeded = true;
                if (bJustChecking)
                {
                    return true;
                }

                LogMessage("Updating " + name);

                // Old files are deleted before the download starts: first old_file_name, then each
                // search_pattern match.
                if (!oldFileName.Equals(""))
                {
                    if (File.Exists(oldFileName))
                    {
                        File.Delete(oldFileName);
                    }
                }

                if (filesToDelete != null)
                {
                    foreach (string toDelete in filesToDelete)
                    {
                        File.Delete(toDelete);
                    }
                }

                if (!Directory.Exists(destinationFolder))
                {
                    Directory.CreateDirectory(destinationFolder);
                }

                // The zip goes to the working folder and is extracted there next to files from
                // earlier entries.
                string zipFile = Path.Combine(workingDirectory, name + ".zip");
                if (!DownloadFile(webClient, xmlNode, zipFile))
                {
                    return false;
                }

                ZipFile.ExtractToDirectory(zipFile, workingDirectory);

                // Sometimes the file extracted from the zip doesn't match the name in "destinationFileName",
                //  because we may not be able to rely on build>zip-file settings.  Older CI/CD packages
                //  don't allow that setting to be set granularly in Gitlab.
                // We're going to fix this, but instead of using an attribute in the XML for the name,
                //  that is different from the build-version-day part of the name, we we use "zipped_name"
                //  and just default to name+".pdf".
                XmlNode zippedNameNode = xmlNode.SelectSingleNode("zipped_name");
                string zippedFilename;
                // Without zipped_name the extracted file is expected to be name plus .pdf; if it
                // is not there, File.Move throws and MainUpdateFunction reports the failure.
                if (zippedNameNode == null)
                {
                    zippedFilename = Path.Combine(workingDirectory, name + ".pdf");
                }
                else
                {
                    zippedFilename = Path.Combine(workingDirectory, zippedNameNode.InnerText);
                }

                File.Move(zippedFilename, Path.Combine(destinationFolder, destinationFileName));
            }
            else
            {
                LogMessage(name + " is up to date");
            }

            return true;
        }

        /// <summary>
        /// Compares the version attribute of the installed file's root_name element with the
        /// manifest's ver, which must have exactly four numeric parts; missing, unreadable or
        /// differently shaped versions count as out of date. In apply mode an out-of-date file is
        /// deleted, the zip downloaded and extracted, and the file of the same name moved into
        /// place.
        /// </summary>
        private bool ProcessUpdateToXmlFile(WebClient webClient, XmlNode xmlNode, bool bJustChecking, out bool bUpdateNeeded)
        {
            bUpdateNeeded = false;

            string name = xmlNode.Attributes["name"].Value;
            string destinationFolder = xmlNode.SelectSingleNode("directory").InnerText;
            string destinationFileName = xmlNode.SelectSingleNode("file_name").InnerText;
            string xmlRootName = xmlNode.SelectSingleNode("root_name").InnerText;
            string xmlVersion = xmlNode.SelectSingleNode("ver").InnerText;

            if (!File.Exists(Path.Combine(destinationFolder, destinationFileName)))
            {
                bUpdateNeeded = true;
            }
            else
            {
                try
                {
                    XmlDocument installedXml = new XmlDocument();
                    installedXml.Load(Path.Combine(destinationFolder, destinationFileName));
                    XmlNode xn = installedXml.SelectSingleNode(xmlRootName);
                    string[] curVersions = xn?.Attributes["version"].Value.Split('.');
                    string[] xmlVersions = xmlVersion.Split('.');
                    if (curVersions.Length != xmlVersions.Length || 4 != xmlVersions.Length)
                    {
                        // Corrupt version strings, just assume out-of-date
                        bUpdateNeeded = true;
                        LogMessage(name + " is out of date");
                    }
                    else
                    {
                        for (int i = 0; i < xmlVersions.Length; i++)
                        {
                            // A non-numeric part throws, and the catch below treats that as out of
                            // date.
                            if (Int32.Parse(xmlVersions[i]) > Int32.Parse(curVersions[i]))
                            {
                                bUpdateNeeded = true;
                                LogMessage(name + " is out of date");
                                break;
                            }

                            if (Int32.Parse(xmlVersions[i]) < Int32.Parse(curVersions[i]))
                            {
                                LogMessage(name + " is newer than what is online");
                                break;
                            }

                            if ((xmlVersions.Length - 1) == i)
                            {
                                LogMessage(name + " is up to date");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An unreadable version is treated as out of date, like a corrupt version string
                    bUpdateNeeded = true;
                    LogMessage("Failed to read version of DefaultSettings.xml: " + ex.Message);
                }
            }

            // Check-only returns here with bUpdateNeeded already set, before any delete or
            // download.
            if (bJustChecking)
            {
                return true;
            }

            if (bUpdateNeeded)
            {
                LogMessage("Updating " + name);

                // Delete the destination file (only for a true update, maybe it didn't exist)
                if (File.Exists(Path.Combine(destinationFolder, destinationFileName)))
                {
                    File.Delete(Path.Combine(destinationFolder, destinationFileName));
                }

                // Download and extract "name.zip"
                string zipFile = Path.Combine(workingDirectory, name + ".zip");
                // The archive must hold a file named file_name at its top level.
                if (!DownloadFile(webClient, xmlNode, zipFile))
                {
                    return false;
                }
                ZipFile.ExtractToDirectory(zipFile, workingDirectory);

                // Copy "destinationFileName" to destinationFolder
                File.Move(Path.Combine(workingDirectory, destinationFileName), Path.Combine(destinationFolder, destinationFileName));
            }

            return true;
        }

        /// <summary>
        /// Downloads the node's url to zipFileName and compares an uppercase hex SHA-1 of the whole
        /// file with sha1_hash. It allows up to 25 WebExceptions one second apart, about 25
        /// seconds, and 3 hash mismatches, deleting the bad file each time; any other exception
        /// fails at once. True only when a download matched its hash.
        /// </summary>
        private bool DownloadFile(WebClient webClient, XmlNode xmlNode, string zipFileName)
        {
            int connectFailCount = 0;
            int hashFailCount = 0;
            string url, name, hash;

            try
            {
                // url, sha1_hash and the name attribute are read once; a missing one fails before
                // the first attempt.
                name = xmlNode.Attributes["name"].Value;
                url = xmlNode.SelectSingleNode("url").InnerText;
                hash = xmlNode.SelectSingleNode("sha1_hash").InnerText;
            }
            catch (Exception ex)
            {
                LogMessage("Exception downloading file: " + ex.Message);
                return false;
            }

            while (connectFailCount < 25 &&
                   hashFailCount < 3)
            {
                try
                {
                    webClient.DownloadFile(url, zipFileName);

                    // The whole file is read into memory to hash it.
                    byte[] hashBytes = SHA1.Create().ComputeHash(File.ReadAllBytes(zipFileName));
                    string hashStr = "";
                    foreach (byte b in hashBytes)
                    {
                        // X2 gives two uppercase hex digits per byte, so bytes 0x0A 0xFF become
                        // 0AFF; string.Equals is ordinal and case-sensitive, so the manifest hash
                        // has to be uppercase.
                        hashStr += b.ToString("X2");
                    }

                    if (hashStr.Equals(hash))
                    {
                        return true;
                    }

                    // retry if hash fails
                    LogMessage("Warning.  sh1 hash of " + name + " did not match.");
                    // The mismatched file is deleted so the next attempt starts clean; the third
                    // mismatch ends the loop.
                    File.Delete(zipFileName);
                    hashFailCount++;
                    continue;
                }
                catch (WebException)
                {
                    // retry if server is down
                    connectFailCount++;
                    Thread.Sleep(1000);
                    continue;
                }
                catch (Exception ex)
                {
                    LogMessage("Error downloading " + name + ". Exception: " + ex.Message);
                    return false;
                }
            }

            // Both counters are checked so the log names the limit that ended the loop.
            if (connectFailCount >= 25)
            {
                LogMessage("Error downloading " + name + ". Retried connecting to the remote server " + connectFailCount.ToString() + " times.");
            }

            if (hashFailCount >= 3)
            {
                LogMessage("Error downloading " + name + ". SHA1 hash failed to match after " + hashFailCount.ToString() + " attempts.");
            }

            return false;
        }

        /// <summary>
        /// Handles app, dll and service nodes: CompareFileVersions decides the need, and the update
        /// service also needs work when not installed, not running or not set to automatic start.
        /// In apply mode the new file is downloaded, unpacked and swapped in, with files that may
        /// be in use renamed to .bak instead of deleted. Any other service name is refused.
        /// </summary>
        private bool MainUpdateFunction_CheckOrUpdateApp(bool bJustChecking, XmlNode xmlNode, WebClient webClient, out bool bUpdateNeeded)
        {
            bUpdateNeeded = false;

            try
            {
                string type = xmlNode.Attributes["type"].Value;
                string name = xmlNode.Attributes["name"].Value;
                string fullFileName = xmlNode.SelectSingleNode("path").InnerText;
                string[] xmlVersions = xmlNode.SelectSingleNode("ver").InnerText.Split('.');
                // ver must have four numeric parts; fewer or non-numeric parts throw and are
                // caught below as a failure.
                APP_VER_INFO xmlVer = new APP_VER_INFO(Int32.Parse(xmlVersions[0]), Int32.Parse(xmlVersions[1]), Int32.Parse(xmlVersions[2]), Int32.Parse(xmlVersions[3]));

                // Codes from CompareFileVersions: -3 read error, -2 missing, -1 older, 0 same, 1
                // newer.
                int res = CompareFileVersions(fullFileName, xmlVer);
                if (res < -2)
                {
                    LogMessage("Error checking version for " + name);
                    return false;
                }

                if (-2 == res)
                {
                    LogMessage(name + " is missing");
                    bUpdateNeeded = true;
                    if (bJustChecking)
                    {
                        return true;
                    }
                }
                else if (-1 == res)
                {
                    LogMessage(name + " is out of date");
                    bUpdateNeeded = true;
                    if (bJustChecking)
                    {
                        return true;
                    }
                }
                else if (0 == res)
                {
                    LogMessage(name + " is up to date");
                }
                else
                {
                    LogMessage(name + " is newer than what is online");
                }

                bool serviceInstalled = false;
                bool startupAuto = false;
                bool serviceRunning = false;
                if (type.Equals("service"))
                {
                    if (name.Equals(UPDATE_SERVICE_NAME))
                    {
                        if (!CheckService(out serviceInstalled, out startupAuto, out serviceRunning))
                        {
                            LogMessage("Error checking update service parameters");
                        }
                        // Service health only matters when the file itself is current; a replaced
                        // service file is reinstalled anyway.
                        if (!bUpdateNeeded)
                        {
                            if (!serviceInstalled || !serviceRunning || !startupAuto)
                            {
                                if (!serviceInstalled)
                                {
                                    LogMessage("Update Service is not installed");
                                }
                                else if (!serviceRunning)
                                {
                                    LogMessage("Update Service is not running");
                                }
                                else if (!startupAuto)
                                {
                                    LogMessage("Update Service has the wrong start type");
                                }
                                bUpdateNeeded = true;
                                if (bJustChecking)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    else
                    {
                        LogMessage("Error, this app needs to be updated before it can update other services");
                        return false;
                    }
                }

                // Apply order: download, unpack, stop or uninstall the service, move the old file
                // aside or delete it, move the new file in, reinstall the service.
                if (!bJustChecking)
                {
                    if (bUpdateNeeded)
                    {
                        // If a new app, dll, or service version is out-of-date or missing, download and install the new version
                        //  This could mean:
                        //  1. stop the service
                        //  2. rename the dll/exe
                        //  3. download the new file
                        //  4. install the new file
                        //  5. start the new service
                        //  6. clean up the old exe via rebooting


                        string zipFile = Path.Combine(workingDirectory, name + ".zip");
                        if (!DownloadFile(webClient, xmlNode, zipFile))
                        {
                            return false;
                        }
                        ZipFile.ExtractToDirectory(zipFile, workingDirectory);


                        // strip off any "32" at the end of the name;
                        // for now we can use the same folder for 64-bit SimsTouch, since it's all 32-bit apps/dlls
                        string tmpName = Path.Combine(workingDirectory, name);
                        // Names ending in 32 use the plain variant's file name. Example: a dll
                        // node named Foo32 expects Foo.dll in the working folder.
                        if (tmpName.EndsWith("32"))
                        {
                            tmpName = tmpName.Substring(0, tmpName.Length - 2);
                        }

                        if (type.Equals("app") || type.Equals("service"))
                        {
                            tmpName = tmpName + ".exe";
                        }
                        else if (type.Equals("dll"))
                        {
                            tmpName = tmpName + ".dll";
                        }

                        // The unpacked file must be named after the node, minus any trailing 32,
                        // with .exe for app and service or .dll for dll.
                        if (!File.Exists(tmpName))
                        {
                            LogMessage("Error extracting " + zipFile);
                            return false;
                        }

                        if (type.Equals("service"))
                        {
                            if (name.Equals(UPDATE_SERVICE_NAME))
                            {
                                // It's easier to just remove and reinstall any time the update service is updated
                                if (serviceRunning || serviceInstalled || !startupAuto)
                                {
                                    if (!ModifyUpdateService(serviceRunning, serviceInstalled, false))
                                    {
                                        return false;
                                    }
                                    // Cleared so the info DLL branch below does not try to stop
                                    // the service a second time.
                                    serviceRunning = false;
                                }
                            }
                            else
                            {
                                LogMessage("Error, this app needs to be updated before it can update other services");
                                return false;
                            }
                        }

                        // special handling to stop / rename apps
                        if (name.Equals("ST1AppDeviceSettings") ||
                            name.Equals("ST1DllInfo") ||
                            name.Equals("ST1DllTouchscreen"))
                        {
                            // The info DLL may be loaded by the running service, so the service is
                            // stopped before the rename.
                            if (name.Equals("ST1DllInfo") && serviceRunning)
                            {
                                // We may need to stop the service before renaming the DLL
                                if (!ModifyUpdateService(true, false, false))
                                {
                                    return false;
                                }
                                serviceRunning = false;
                            }
                            try
                            {
                                // An older .bak is deleted first because File.Move fails when the
                                // target exists, followed by a 250 ms pause.
                                string oldFile = fullFileName + ".bak";
                                if (File.Exists(oldFile))
                                {
                                    File.Delete(oldFile);
                                    Thread.Sleep(250);
                                }
                                File.Move(fullFileName, oldFile);
                            }
                            catch (Exception ex)
                            {
                                LogMessage("Exception renaming this app: " + ex.Message);
                                // Don't continue if we can't rename the old app out of the way
                                return false;
                            }
                        }
                        else
                        {
                            // Normally this shouldn't happen, because they have to kill the Device Settings app to get to here.
                            //  But it may stay open for a while or be hidden, so leave this code path in just in case.
                            if (type.Equals("app") && File.Exists(fullFileName))
                            {
                                StopApp(fullFileName);
                            }

                            LogMessage("Deleting old " + fullFileName);
                            int tryCount = 0;
                            while (tryCount < 5)
                            {
                                try
                                {
                                    File.Delete(fullFileName);
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    tryCount++;
                                    if (tryCount < 5)
                                    {
                                        Thread.Sleep(100);
                                        continue;
                                    }

                                    LogMessage("Exception deleting " + fullFileName + ": " + ex.Message);
                                    return false;
                                }
                            }
                        }

                        try
                        {
                            LogMessage("Updating " + fullFileName);
                            // Moving into the final path works because the old file was renamed or
                            // deleted above.
                            File.Move(tmpName, fullFileName);
                        }
                        catch (Exception ex)
                        {
                            LogMessage("Exception copying " + tmpName + " to " + fullFileName + "  Exception: " + ex.Message);
                            return false;
                        }

                        if (type.Equals("service"))
                        {
                            if (name.Equals(UPDATE_SERVICE_NAME))
                            {
                                // Registers the new executable as an automatic-start service;
                                // UpdateThread starts it later if it is not running.
                                if (!InstallUpdateService(fullFileName))
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                LogMessage("Error, this app needs to be updated before it can update other services");
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage("Exception in MainUpdateFunction_CheckOrUpdateApp: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Acts only when a process with the file's base name is running; taskkill /f /im then
        /// forces every process with that image name to end, with up to 10 seconds of waiting and a
        /// 100 ms pause after.
        /// </summary>
        private void StopApp(string appName)
        {
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(appName)).Length > 0)
            {
                LogMessage("Stopping " + appName);

                Process proc = new Process
                {
                    StartInfo =
                    {
                        Verb = "runas",
                        FileName = "taskkill",
                        Arguments = "/f /im \"" + Path.GetFileName(appName) + "\"",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                };

                proc.Start();
                proc.WaitForExit(/*milliseconds*/10000);
                proc.Dispose();

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Scans the WMI Win32_Service instances for the update service and reports installed,
        /// automatic start and running. An exception causes a one-second pause and a retry, up to
        /// three tries; the return value says whether one scan completed, not whether the service
        /// is healthy.
        /// </summary>
        private bool CheckService(out bool bServiceIsInstalled, out bool bStartModeIsAuto, out bool bServiceIsRunning)
        {
            bool ret = false;
            bServiceIsInstalled = false;
            bStartModeIsAuto = false;
            bServiceIsRunning = false;

            for (int i = 0; i < 3; i++)
            {
                try
                {
                    // does the service exist?
                    ManagementClass servicesClass = new ManagementClass("Win32_Service");
                    ManagementObjectCollection instances = servicesClass.GetInstances();
                    foreach (ManagementObject instance in instances)
                    {
                        if (instance["Name"].ToString().Equals(UPDATE_SERVICE_NAME))
                        {
                            bServiceIsInstalled = true;
                            if (instance["StartMode"].ToString().Equals("Auto"))
                            {
                                bStartModeIsAuto = true;
                            }
                            if (instance["State"].ToString().Equals("Running"))
                            {
                                bServiceIsRunning = true;
                            }
                            instance.Dispose();
                            break;
                        }
                        instance.Dispose();
                    }
                    instances.Dispose();
                    servicesClass.Dispose();
                    ret = true;
                }
                catch
                {
                    // Sometimes the Win32_Service query will return nothing and throw an exception,
                    //  so this retries up to 3 times with a 1 second sleep to see if that happens.
                    Thread.Sleep(1000);
                    continue;
                }
                // Reached after a scan without exception, ending the retry loop.
                break;
            }
            // returns "ret", meaning this function returns true if it can check the
            //  service settings, even if they are disabled/off; a false return
            //  value instead means we can't be sure about one or more of the 3 bool values.
            return ret;
        }

        /// <summary>
        /// Compares major, minor, build and private parts in that order and returns -1, 0 or 1 for
        /// vi1 against vi2.
        /// </summary>
        private int CompareVersions(APP_VER_INFO vi1, APP_VER_INFO vi2)
        {
            if (vi1.major < vi2.major)
            {
                return -1;
            }
            if (vi1.major > vi2.major)
            {
                return 1;
            }
            if (vi1.minor < vi2.minor)
            {
                return -1;
            }
            if (vi1.minor > vi2.minor)
            {
                return 1;
            }
            if (vi1.build < vi2.build)
            {
                return -1;
            }
            if (vi1.build > vi2.build)
            {
                return 1;
            }
            if (vi1.priv < vi2.priv)
            {
                return -1;
            }
            if (vi1.priv > vi2.priv)
            {
                return 1;
            }

            return 0;
        }
        /// <summary>
        /// Four-part version parsed from a manifest ver string.
        /// </summary>
        private class APP_VER_INFO
        {
            public int major;
            public int minor;
            public int build;
            public int priv;

            public APP_VER_INFO(int _major, int _minor, int _build, int _priv)
            {
                major = _major;
                minor = _minor;
                build = _build;
                priv = _priv;
            }
        }

        /// <summary>
        /// Compares the file's version resource with vi in the same order as CompareVersions;
        /// returns -2 for a missing file and -3 when reading the version throws, so callers check
        /// for values below -1 before treating the result as a comparison.
        /// </summary>
        private int CompareFileVersions(string filename, APP_VER_INFO vi)
        {
            try
            {
                if (!File.Exists(filename))
                {
                    return -2;
                }

                FileVersionInfo tmp = FileVersionInfo.GetVersionInfo(filename);
                if (tmp.FileMajorPart < vi.major)
                {
                    return -1;
                }
                if (tmp.FileMajorPart > vi.major)
                {
                    return 1;
                }
                if (tmp.FileMinorPart < vi.minor)
                {
                    return -1;
                }
                if (tmp.FileMinorPart > vi.minor)
                {
                    return 1;
                }
                if (tmp.FileBuildPart < vi.build)
                {
                    return -1;
                }
                if (tmp.FileBuildPart > vi.build)
                {
                    return 1;
                }
                if (tmp.FilePrivatePart < vi.priv)
                {
                    return -1;
                }
                if (tmp.FilePrivatePart > vi.priv)
                {
                    return 1;
                }

                return 0;
            }
            catch (Exception)
            {
            }

            // error parsing version
            return -3;

        }
        /// <summary>
        /// Installs one driver node. A url ending in .exe is downloaded and run as an installer,
        /// then checked by finding an oem*.inf in Windows\Inf with the expected size, hardware ID
        /// and version text; otherwise the zip must hold one top-level .inf that DiInstallDriver
        /// installs. restart_required or DiInstallDriver's reboot flag sets bResetRequired; with
        /// ignoreErr259 true, error 259 is logged as a newer driver already present and not treated
        /// as failure.
        /// </summary>
        private bool MainUpdateFunction_UpdateDriver(XmlNode xmlNode, WebClient webClient, out bool bResetRequired, out bool bSierraUpdated, bool ignoreErr259 = true)
        {
            bResetRequired = false;
            bSierraUpdated = false;

            string driverName = "";

            try
            {
                driverName = xmlNode.Attributes["name"].Value;

                // restart_required is optional and matched case-insensitively with True.
                XmlNode restartNode = xmlNode.SelectSingleNode("restart_required");
                if (restartNode != null)
                {
                    if (restartNode.InnerText.Equals("True", StringComparison.OrdinalIgnoreCase))
                    {
                        bResetRequired = true;
                    }
                }

                string url = xmlNode.SelectSingleNode("url").InnerText;
                // The url suffix chooses between a self-installing executable and a zipped .inf
                // package.
                if (url.EndsWith(".exe"))
                {
                    // special handling for driver downloads with execution
                    string downloadFile = Path.Combine(workingDirectory, driverName + ".exe");
                    LogMessage("Downloading " + driverName);
                    if (!DownloadFile(webClient, xmlNode, downloadFile))
                    {
                        return false;
                    }

                    LogMessage("Installing " + driverName);

                    Process process = new Process();
                    process.StartInfo.FileName = downloadFile;
                    // Installers whose names start with gfx_ get the fixed silent arguments;
                    // others run with none.
                    if (driverName.StartsWith("gfx_"))
                    {
                        process.StartInfo.Arguments = "-s -f --noExtras";
                    }
                    if (!process.Start())
                    {
                        LogMessage("Error starting " + driverName + " installer");
                        return false;
                    }
                    LogMessage("Waiting for " + driverName + " installer to finish");
                    // The installer's exit code is not checked; success is judged only by the Inf
                    // scan below.
                    process.WaitForExit();
                    process.Dispose();

                    // Check that the driver shows up in the Windows\Inf directory
                    bool bFound = false;
                    uint uFileSize = uint.Parse(xmlNode.SelectSingleNode("inf_file_size").InnerText);
                    string hwId = xmlNode.SelectSingleNode("hardware_id").InnerText;
                    // The manifest stores line breaks as backslash-r and backslash-n sequences,
                    // which are turned into real CR and LF before searching the .inf text.
                    string verCmpStr = xmlNode.SelectSingleNode("ver_compare_string").InnerText.Replace("\\r", "\r").Replace("\\n", "\n");
                    foreach (string filename in Directory.EnumerateFiles(Path.Combine(windowsFolder, "Inf"), "oem*.inf", SearchOption.TopDirectoryOnly))
                    {
                        FileInfo fi = new FileInfo(filename);
                        if (fi.Length == uFileSize)
                        {
                            string infString = File.ReadAllText(filename);
                            if (infString.Contains(hwId) && infString.Contains(verCmpStr))
                            {
                                bFound = true;
                                break;
                            }
                        }
                    }

                    if (!bFound)
                    {
                        LogMessage("Error updating " + driverName);
                        return false;
                    }

                    LogMessage("Success updating " + driverName);
                }
                else
                {
                    string zipFile = Path.Combine(workingDirectory, driverName + ".zip");
                    if (!DownloadFile(webClient, xmlNode, zipFile))
                    {
                        return false;
                    }

                    // Each zipped driver gets its own subfolder named after the driver, so
                    // packages do not mix.
                    string outputFolder = Path.Combine(workingDirectory, driverName);
                    ZipFile.ExtractToDirectory(zipFile, outputFolder);

                    // Exactly one .inf must sit at the top of the package; none or several fail
                    // the install.
                    IEnumerable<string> infs = Directory.EnumerateFiles(outputFolder, "*.inf", SearchOption.TopDirectoryOnly);
                    if (infs.Count() != 1)
                    {
                        LogMessage("Error, expected only one .inf file in " + driverName + " driver");
                        return false;
                    }

                    string infFileName = "";
                    foreach (string fileName in infs)
                    {
                        infFileName = fileName;
                    }

                    // Called with no parent window and no flags; the out parameter reports whether
                    // a reboot is needed.
                    bool bInstalled = Native.DiInstallDriver(IntPtr.Zero, infFileName, 0, out bool bRebootRequired);
                    // Read straight after the call so no other API call can replace the error
                    // value first.
                    int win32Error = Marshal.GetLastWin32Error();

                    if (bRebootRequired)
                    {
                        bResetRequired = true;
                    }

                    if (bInstalled)
                    {
                        // A successful install whose name contains the first cellular constant is
                        // reported through the second out parameter, which MainUpdateFunction
                        // turns into bCellUpdated.
                        if (driverName.Contains(SIERRA))
                        {
                            bSierraUpdated = true;
                        }
                        LogMessage("Success installing " + driverName);
                    }
                    else if (ignoreErr259 && (win32Error == 259))
                    {
                        LogMessage("A newer " + driverName + " driver was already installed");
                    }
                    else
                    {
                        LogMessage("Error " + win32Error.ToString() + " installing " + driverName);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage("Exception updating driver " + driverName + ": " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decides which driver nodes still need work by appending an up_to_date element with text
        /// true to nodes in the in-memory document. The stages run in order: a WMI check for the
        /// inbox HD audio bus driver, a registry comparison of installed date and version against
        /// each node's DriverVer text, then a scan of Windows\Inf\oem*.inf files; a node still
        /// unmarked afterwards is out of date. In check-only mode it returns true at the first
        /// out-of-date driver.
        /// </summary>
        private bool MainUpdateFunction_CheckDrivers(bool bJustChecking, XmlDocument xmlDoc, out bool bDriverUpdateNeeded)
        {
            bDriverUpdateNeeded = false;

            bool skipHdaudBus = false;

            // First, manual checks for certain devices
            try
            {
                // HD Audio UAA Bus Driver
                bool uaaBusFound = false;
                ManagementObjectSearcher curDrivers = new ManagementObjectSearcher("Select * from Win32_SystemDriver");
                ManagementObjectCollection drvr = curDrivers.Get();
                foreach (ManagementObject driver in drvr)
                {
                    try
                    {
                        // A started inbox HD audio bus driver counts as a needed driver update;
                        // skipHdaudBus then stops the audio hardware ID from being marked current
                        // by the Inf scan.
                        if (((string)driver["Name"]).Equals("HDAudBus") &&
                            ((string)driver["DisplayName"]).Equals("Microsoft UAA Bus Driver for High Definition Audio") &&
                            ((bool)driver["Started"]) == true)
                        {
                            uaaBusFound = true;
                            bDriverUpdateNeeded = true;
                            if (bJustChecking)
                            {
                                driver.Dispose();
                                drvr.Dispose();
                                curDrivers.Dispose();
                                return true;
                            }
                            break;
                        }
                    }
                    catch { }
                    driver.Dispose();
                }
                drvr.Dispose();
                curDrivers.Dispose();

                if (uaaBusFound)
                {
                    // Device will be replaced by INTELAUDIO service when the new driver gets installed
                    skipHdaudBus = true;
                }
            }
            catch (Exception ex)
            {
                LogMessage("Exception checking drivers: " + ex.Message);
                return false;
            }

            // Then perform the regular checks via the xml2010 formats
            XmlNodeList driverList;
            try
            {
                // Only data elements of type driver under the document root; later stages reuse
                // this list and see the elements appended by earlier ones.
                driverList = xmlDoc.DocumentElement.SelectNodes("data[@type='driver']");
            }
            catch (Exception ex)
            {
                LogMessage("Exception getting driver nodes in MainUpdateFunction_CheckDrivers: " + ex.Message);
                return false;
            }

            // Mark anything in the xml which is already up-to-date, update the downloadNeeded bool
            try
            {
                foreach (XmlNode driverXmlNode in driverList)
                {
                    XmlNode uptodateNode = driverXmlNode.SelectSingleNode("up_to_date");
                    if ((null != uptodateNode) && uptodateNode.InnerText.Equals("true"))
                    {
                        continue;
                    }

                    // Nodes without class_guid, hardware_id or ver_compare_string skip the
                    // registry stage and rely on the Inf scan.
                    XmlNode classGuidNode = driverXmlNode.SelectSingleNode("class_guid");
                    XmlNode hardwareIdNode = driverXmlNode.SelectSingleNode("hardware_id");
                    XmlNode verCmpStrNode = driverXmlNode.SelectSingleNode("ver_compare_string");
                    string devName = driverXmlNode.SelectSingleNode("device_name").InnerText;

                    if ((null != classGuidNode) &&
                        (null != hardwareIdNode) &&
                        (null != verCmpStrNode))
                    {
                        string drvName = driverXmlNode.Attributes["name"].Value;

                        // Check for BIOS-disabled devices
                        if ((drvName.Equals("Intel_ov13858_TGL_H") && (this.updateFlags & BACK_CAMERA_ENABLED) == 0) ||
                            (drvName.Equals("Juniper_ov13858_extension") && (this.updateFlags & BACK_CAMERA_ENABLED) == 0) ||
                            (drvName.Equals("Intel_Netwtw08") && (this.updateFlags & WIFI_ENABLED) == 0) ||
                            (drvName.Equals("Intel_ibtusb") && (this.updateFlags & BLUETOOTH_ENABLED) == 0) ||
                            (drvName.Equals("Juniper_ST1DrvLED") && (this.updateFlags & LEDS_ENABLED) == 0) ||
                            (drvName.Equals("Sierra_swsd007411iJuniper") && (this.updateFlags & CELL_GNSS_ENABLED) == 0) ||
                            (drvName.Equals("Quectel_qcfilter") && (this.updateFlags & CELL_GNSS_ENABLED) == 0) ||
                            (drvName.Equals("Quectel_qcmdm") && (this.updateFlags & CELL_GNSS_ENABLED) == 0) ||
                            (drvName.Equals("Quectel_qcser") && (this.updateFlags & CELL_GNSS_ENABLED) == 0) ||
                            (drvName.Equals("Quectel_QuectelGNSSSensor") && (this.updateFlags & CELL_GNSS_ENABLED) == 0))
                        {
                            LogMessage("Skipping " + drvName + " check because it is disabled in the BIOS");
                            continue;
                        }

                        // Each numbered subkey under the device class key is one installed device;
                        // its MatchingDeviceId is searched case-insensitively for the node's
                        // hardware_id.
                        using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\" + classGuidNode.InnerText, false))
                        {
                            if (rk != null)
                            {
                                foreach (string subKeyName in rk.GetSubKeyNames())
                                {
                                    try
                                    {
                                        if (subKeyName.Equals("Properties"))
                                        {
                                            continue;
                                        }

                                        using (RegistryKey subRk = rk.OpenSubKey(subKeyName))
                                        {
                                            if (subRk != null)
                                            {
                                                // Look for a matching driver
                                                object matchingDeviceObj = subRk.GetValue("MatchingDeviceId");
                                                if ((null != matchingDeviceObj) && typeof(string) == matchingDeviceObj.GetType())
                                                {
                                                    if (((string)matchingDeviceObj).IndexOf(hardwareIdNode.InnerText, StringComparison.OrdinalIgnoreCase) >= 0)
                                                    {
                                                        // Get Installed Version
                                                        string curDateStr = "";
                                                        string curVerStr = "";


                                                        matchingDeviceObj = subRk.GetValue("DriverDate");
                                                        if ((null != matchingDeviceObj) && typeof(string) == matchingDeviceObj.GetType())
                                                        {
                                                            curDateStr = (string)matchingDeviceObj;
                                                        }

                                                        matchingDeviceObj = subRk.GetValue("DriverVersion");
                                                        if ((null != matchingDeviceObj) && typeof(string) == matchingDeviceObj.GetType())
                                                        {
                                                            curVerStr = (string)matchingDeviceObj;
                                                        }

                                                        // break leaves the subkey loop for this driver, so a
                                                        // parse problem leaves the node unmarked and it
                                                        // later counts as out of date unless the Inf scan
                                                        // matches.
                                                        if (curDateStr.Equals("") || curVerStr.Equals(""))
                                                        {
                                                            LogMessage("ERROR, did not find DriverDate and/or DriverVersion for " + hardwareIdNode.InnerText);
                                                            break;
                                                        }

                                                        // Installed version string
                                                        string[] curDateParts = curDateStr.Split('-');
                                                        string[] curVerParts = curVerStr.Split('.');
                                                        if ((curDateParts.Length != 3) || (curVerParts.Length != 4))
                                                        {
                                                            LogMessage("ERROR parsing DriverDate or DriverVersion, expected 3+4 version parts for " + hardwareIdNode.InnerText);
                                                            break;
                                                        }

                                                        // "DriverVer" string from INF file
                                                        string infVerStr = verCmpStrNode.InnerText;
                                                        // Finds the value after DriverVer=; it ends at the
                                                        // first backslash (an escaped line break still in
                                                        // the raw text) or semicolon, whichever comes first.
                                                        int startSearch = infVerStr.IndexOf("DriverVer", StringComparison.OrdinalIgnoreCase);
                                                        if (startSearch < 0)
                                                        {
                                                            LogMessage("Internal ERROR 1 parsing DriverVer for " + devName);
                                                            break;
                                                        }
                                                        startSearch = infVerStr.IndexOf('=', startSearch);
                                                        if (startSearch < 0)
                                                        {
                                                            LogMessage("Internal ERROR 2 parsing DriverVer for " + devName);
                                                            break;
                                                        }
                                                        startSearch++;

                                                        // Possible "special case" handling:
                                                        //  1. DriverVer=06/21/2006,10.0.15063.2098; LayoutFile = layout.inf
                                                        //  2. DriverVer=05/30/2006,10.0.17763.1\r\n[ConfFile.ndi]

                                                        int endOfString = infVerStr.Length;
                                                        int cutOff1 = infVerStr.IndexOf('\\', startSearch);
                                                        if ((cutOff1 > 0) && (cutOff1 < endOfString))
                                                        {
                                                            endOfString = cutOff1;
                                                        }
                                                        int cutOff2 = infVerStr.IndexOf(';', startSearch);
                                                        if ((cutOff2 > 0) && (cutOff2 < endOfString))
                                                        {
                                                            endOfString = cutOff2;
                                                        }
                                                        // Splitting on slash, comma and dot gives seven
                                                        // parts: month, day, year, then four version parts.
                                                        // The assignments below put both sides in the order
                                                        // year, month, day, then version, so the date is
                                                        // compared before the version.
                                                        string[] infDriVerJsonStr = infVerStr.Substring(startSearch, endOfString - startSearch).Trim().Split('/', ',', '.');

                                                        // Any other part count means an unexpected DriverVer
                                                        // form, and the node stays unmarked.
                                                        if (infDriVerJsonStr.Length != 7)
                                                        {
                                                            LogMessage("Internal ERROR parsing DriverVer, expected 7 version parts for " + devName);
                                                            break;
                                                        }

                                                        int[] curVer = new int[7];
                                                        int[] xmlVer = new int[7];
                                                        try
                                                        {
                                                            curVer[0] = Int32.Parse(curDateParts[2]);
                                                            curVer[1] = Int32.Parse(curDateParts[0]);
                                                            curVer[2] = Int32.Parse(curDateParts[1]);
                                                            curVer[3] = Int32.Parse(curVerParts[0]);
                                                            curVer[4] = Int32.Parse(curVerParts[1]);
                                                            curVer[5] = Int32.Parse(curVerParts[2]);
                                                            curVer[6] = Int32.Parse(curVerParts[3]);

                                                            xmlVer[0] = Int32.Parse(infDriVerJsonStr[2]);
                                                            xmlVer[1] = Int32.Parse(infDriVerJsonStr[0]);
                                                            xmlVer[2] = Int32.Parse(infDriVerJsonStr[1]);
                                                            xmlVer[3] = Int32.Parse(infDriVerJsonStr[3]);
                                                            xmlVer[4] = Int32.Parse(infDriVerJsonStr[4]);
                                                            xmlVer[5] = Int32.Parse(infDriVerJsonStr[5]);
                                                            xmlVer[6] = Int32.Parse(infDriVerJsonStr[6]);
                                                        }
                                                        catch
                                                        {
                                                            LogMessage("Exception parsing driver version info from string to int for " + devName);
                                                            break;
                                                        }

                                                        // Compare curVer to xmlVer
                                                        bool reloadNeeded = false;
                                                        // The first differing part decides: installed higher
                                                        // marks the node current as newer than online,
                                                        // installed lower leaves it unmarked for update, and
                                                        // all seven equal marks it current. A marked node
                                                        // ends the subkey search; an older match keeps
                                                        // looking at other devices of the class.
                                                        for (int i = 0; i < 7; i++)
                                                        {
                                                            if (curVer[i] > xmlVer[i])
                                                            {
                                                                // current version is newer than install file
                                                                XmlElement upvalue = xmlDoc.CreateElement("up_to_date");
                                                                upvalue.InnerText = "true";
                                                                driverXmlNode.AppendChild(upvalue);
                                                                LogMessage("The " + devName + " is newer than what is online.");
                                                                reloadNeeded = true;
                                                                break;
                                                            }
                                                            else if (curVer[i] < xmlVer[i])
                                                            {
                                                                // current version is older than the one in the xml
                                                                break;
                                                            }
                                                            else
                                                            {
                                                                if (6 == i)
                                                                {
                                                                    // current version matches what's in the xml
                                                                    XmlElement upvalue = xmlDoc.CreateElement("up_to_date");
                                                                    upvalue.InnerText = "true";
                                                                    driverXmlNode.AppendChild(upvalue);
                                                                    LogMessage("The " + devName + " is up to date.");
                                                                    reloadNeeded = true;
                                                                }
                                                            }
                                                        }

                                                        // We found a matching driver and checked it, so on to the next driver in the XML list
                                                        if (reloadNeeded)
                                                        {
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                LogMessage("Error, could not open registry for class guid " + classGuidNode.InnerText + " for " + devName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage("Exception in MainUpdateFunction_CheckDrivers 1: " + ex.Message);
                return false;
            }

            // Check to see if any drivers in the inf-cache don't match (extra .inf-txt files not expected)
            try
            {
                // Each oem*.inf is read once and compared with every still-unmarked node; a node
                // matches when file size, hardware ID and DriverVer text all agree.
                foreach (string filename in Directory.EnumerateFiles(Path.Combine(windowsFolder, "Inf"), "oem*.inf", SearchOption.TopDirectoryOnly))
                {
                    FileInfo fi = new FileInfo(filename);
                    string infString = File.ReadAllText(filename);

                    foreach (XmlNode driverXmlNode in driverList)
                    {
                        XmlNode uptodateNode = driverXmlNode.SelectSingleNode("up_to_date");
                        if ((null != uptodateNode) && uptodateNode.InnerText.Equals("true"))
                        {
                            continue;
                        }

                        string devName = driverXmlNode.SelectSingleNode("device_name").InnerText;

                        // Cellular drivers are marked as not needing updates when the cell type
                        // says no module or the other module type; && binds tighter than ||, which
                        // groups the test into one condition per constant.
                        if (devName.Contains(SIERRA) && ((cellType == NativeDllInfo.CELL_TYPE_NONE) || (cellType == NativeDllInfo.CELL_TYPE_QU)) ||
                            devName.Contains(QUECTEL) && ((cellType == NativeDllInfo.CELL_TYPE_NONE) || (cellType == NativeDllInfo.CELL_TYPE_SW)))
                        {
                            XmlElement upvalue = xmlDoc.CreateElement("up_to_date");
                            upvalue.InnerText = "true";
                            driverXmlNode.AppendChild(upvalue);
                            LogMessage("The " + devName + " does not need updating");
                            continue;
                        }

                        // Match?
                        XmlNode fileSizeNode = driverXmlNode.SelectSingleNode("inf_file_size");
                        XmlNode hardwareIdNode = driverXmlNode.SelectSingleNode("hardware_id");
                        XmlNode verCmpStrNode = driverXmlNode.SelectSingleNode("ver_compare_string");

                        // A node missing any of these three elements fails the whole stage.
                        if (null != verCmpStrNode && null != hardwareIdNode && null != fileSizeNode)
                        {
                            string verCmpStr = verCmpStrNode.InnerText.Replace("\\r", "\r").Replace("\\n", "\n");
                            string hwId = hardwareIdNode.InnerText;
                            // inf_file_size must be numeric, or Parse throws and the stage fails.
                            uint fileSize = UInt32.Parse(fileSizeNode.InnerText);

                            if ((fi.Length == fileSize) && infString.Contains(hwId) && infString.Contains(verCmpStr))
                            {
                                // the .inf/.inf_txt matches current driver (perfectly)
                                if ((false == skipHdaudBus) || (false == hwId.Equals("PCI\\VEN_8086&DEV_A0C8&CC_040380")))
                                {
                                    XmlElement upvalue = xmlDoc.CreateElement("up_to_date");
                                    upvalue.InnerText = "true";
                                    driverXmlNode.AppendChild(upvalue);
                                    LogMessage("The " + devName + " is up to date");
                                }
                            }                        
                        }
                        else
                        {
                            LogMessage("Internal Error");
                            return false;
                        }    
                    }
                }

                // Whatever is still unmarked now is out of date; in apply mode each one is logged
                // and bDriverUpdateNeeded is set.
                bool upToDate;
                foreach (XmlNode driverXmlNode in driverList)
                {
                    upToDate = false;
                    XmlNode uptodateNode = driverXmlNode.SelectSingleNode("up_to_date");
                    if ((null != uptodateNode) && uptodateNode.InnerText.Equals("true"))
                    {
                        upToDate = true;
                    }

                    if (!upToDate)
                    {
                        string devName = driverXmlNode.SelectSingleNode("device_name").InnerText;
                        LogMessage("The " + devName + " is out of date");
                        bDriverUpdateNeeded = true;
                        if (bJustChecking)
                        {
                            return true;
                        }
                        continue;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogMessage("Exception in MainUpdateFunction_CheckDrivers 2: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Handles registry and command nodes. It opens key_name in HKLM, HKCU or HKCR through the
        /// 64-bit view and counts the entry current only when value_name exists with the manifest's
        /// type and an equal value. Otherwise check-only reports an update, while apply writes the
        /// value for registry nodes or runs command_file_name for command nodes, then reads
        /// restart_required. Only DWORD, QWORD, String and ExpandString reach a comparison or
        /// write; binary and multi-string entries fail when they get to those switches.
        /// </summary>
        private bool MainUpdateFunction_CheckRegistry(bool bJustChecking, XmlNode xmlNode, out bool bUpdateNeeded, out bool bRestart)
        {
            bUpdateNeeded = false;
            bRestart = false;

            string type = xmlNode.Attributes["type"].Value;
            string xmlName = xmlNode.Attributes["name"].Value;

            try
            {
                string path = xmlNode.SelectSingleNode("key_name").InnerText;
                string key = xmlNode.SelectSingleNode("value_name").InnerText;
                RegistryValueKind xmlStrType;
                // value_type is matched case-insensitively; an unknown type fails the entry.
                switch (xmlNode.SelectSingleNode("value_type").InnerText.ToLower())
                {
                    case "binary":
                        xmlStrType = RegistryValueKind.Binary;
                        break;
                    case "dword":
                        xmlStrType = RegistryValueKind.DWord;
                        break;
                    case "expandstring":
                        xmlStrType = RegistryValueKind.ExpandString;
                        break;
                    case "multistring":
                        xmlStrType = RegistryValueKind.MultiString;
                        break;
                    case "qword":
                        xmlStrType = RegistryValueKind.QWord;
                        break;
                    case "string":
                        xmlStrType = RegistryValueKind.String;
                        break;
                    default:
                        LogMessage("Error with xml value type for " + xmlName);
                        return false;
                }

                // value holds the text form for every type; DWORD and QWORD values are parsed as
                // unsigned numbers.
                string xmlStr = xmlNode.SelectSingleNode("value").InnerText;

                RegistryHive hive;
                // Only these three prefixes are accepted; the prefix is stripped so the rest is a
                // subkey path under the chosen hive.
                if (path.StartsWith(@"HKLM\"))
                {
                    hive = RegistryHive.LocalMachine;
                    path = path.Replace(@"HKLM\", "");
                }
                else if (path.StartsWith(@"HKCU\"))
                {
                    hive = RegistryHive.CurrentUser;
                    path = path.Replace(@"HKCU\", "");
                }
                else if (path.StartsWith(@"HKCR\"))
                {
                    hive = RegistryHive.ClassesRoot;
                    path = path.Replace(@"HKCR\", "");
                }
                else
                {
                    LogMessage("Error, unsupported registry hive for " + xmlName);
                    return false;
                }

                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                {
                    if (baseKey == null)
                    {
                        LogMessage("Error opening base key (" + hive.ToString() + ") for " + xmlName);
                        return false;
                    }

                    bool upToDate = false;
                    RegistryKey rk = null;
                    try
                    {
                        // The key is opened writable only when a registry value will be written;
                        // command nodes and check-only runs open it read-only.
                        bool bWrite = false;
                        if (!bJustChecking && type.Equals("registry"))
                        {
                            bWrite = true;
                        }

                        // A missing key gives null and counts as out of date; for registry nodes
                        // in apply mode it is created below.
                        rk = baseKey.OpenSubKey(path, bWrite);
                        if (rk != null)
                        {
                            // Check for an exact match
                            object regObj = rk.GetValue(key);
                            if (null != regObj)
                            {
                                // A stored value of another kind counts as out of date even if its
                                // text would match.
                                RegistryValueKind objStrType = rk.GetValueKind(key);

                                // Force a match on type as well as value
                                if (objStrType == xmlStrType)
                                {
                                    switch (objStrType)
                                    {
                                        case RegistryValueKind.DWord:
                                            // DWORDs come back as Int32 while the manifest holds
                                            // an unsigned number; casting the stored value to uint
                                            // lets large values compare. Example: manifest
                                            // 4294967295 and a stored -1 both become 4294967295.
                                            uint rxmlVal = UInt32.Parse(xmlStr);
                                            uint robjVal = (uint) (Int32)regObj;
                                            if (rxmlVal.Equals(robjVal))
                                            {
                                                upToDate = true;
                                            }
                                            break;

                                        case RegistryValueKind.QWord:
                                            // QWORDs come back as Int64, with the same unsigned
                                            // cast as for DWORDs.
                                            ulong qxmlVal = UInt64.Parse(xmlStr);
                                            ulong qobjVal = (ulong)(Int64)regObj;
                                            if (qxmlVal.Equals(qobjVal))
                                            {
                                                upToDate = true;
                                            }
                                            break;

                                        case RegistryValueKind.ExpandString:
                                            // GetValue expands environment variables in expandable
                                            // strings by default, so the manifest text is expanded
                                            // too before comparing.
                                            if (((string)regObj).Equals(Environment.ExpandEnvironmentVariables(xmlStr)))
                                            {
                                                upToDate = true;
                                            }
                                            break;

                                        case RegistryValueKind.String:
                                            if (((string)regObj).Equals(xmlStr))
                                            {
                                                upToDate = true;
                                            }
                                            break;

                                        default:
                                            LogMessage("Internal error in MainUpdateFunction_CheckRegistry(), no support for " + objStrType.ToString());
                                            return false;
                                    }
                                }
                            }
                            else
                            {
                                LogMessage("Registry value for " + xmlName + " is missing");
                            }
                        }

                        if (upToDate)
                        {
                            // Registry item exists and is up to date, no need to update it
                            LogMessage("Registry item " + xmlName + " is up to date");
                            return true;
                        }

                        // Registry item is missing or needs to be updated
                        LogMessage("Registry item " + xmlName + " needs to be updated");
                        // Check-only reports an update without writing or running anything.
                        if (bJustChecking)
                        {
                            bUpdateNeeded = true;
                            return true;
                        }

                        if (type.Equals("registry"))
                        {
                            if (rk == null)
                            {
                                // The key didn't exist, create it
                                rk = baseKey.CreateSubKey(path, true);
                                if (rk == null)
                                {
                                    LogMessage("Error creating subkey for " + xmlName);
                                    return false;
                                }
                            }

                            object objStr;

                            switch (xmlStrType)
                            {
                                case RegistryValueKind.DWord:
                                    // In the default unchecked context the signed cast keeps the
                                    // bit pattern: 4294967295 becomes -1, which is stored as the
                                    // DWORD 0xFFFFFFFF.
                                    objStr = (int)UInt32.Parse(xmlStr);
                                    break;

                                case RegistryValueKind.QWord:
                                    objStr = (long)UInt64.Parse(xmlStr);
                                    break;

                                case RegistryValueKind.ExpandString:
                                case RegistryValueKind.String:
                                    objStr = xmlStr;
                                    break;

                                default:
                                    LogMessage("Internal error in MainUpdateFunction_CheckRegistry(), no support for " + xmlStrType.ToString());
                                    return false;
                            }

                            // Writing with the manifest's kind replaces a stored value of another
                            // kind.
                            rk.SetValue(key, objStr, xmlStrType);
                        }
                        else if (type.Equals("command"))
                        {
                            // Environment variables in the program path are expanded; the program
                            // runs hidden, must finish within 5 seconds and must exit with 0.
                            string commandFileName = xmlNode.SelectSingleNode("command_file_name").InnerText;
                            commandFileName = Environment.ExpandEnvironmentVariables(commandFileName);
                            string commandArgs = xmlNode.SelectSingleNode("command_args").InnerText;

                            using (Process process = new Process())
                            {
                                process.StartInfo.FileName = commandFileName;
                                process.StartInfo.Arguments = commandArgs;
                                process.StartInfo.CreateNoWindow = true;
                                process.StartInfo.UseShellExecute = false;
                                process.StartInfo.RedirectStandardOutput = true;
                                process.StartInfo.RedirectStandardError = true;
                                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                if (!process.Start())
                                {
                                    LogMessage("Error starting command for " + xmlName);
                                    return false;
                                }

                                if (!process.WaitForExit(/*milliseconds*/5000))
                                {
                                    LogMessage("Error waiting for command to finish for " + xmlName);
                                    return false;
                                }

                                if (process.ExitCode != 0)
                                {
                                    LogMessage("Error running command to update " + xmlName);
                                    return false;
                                }
                            }
                        }
                        else
                        {
                            LogMessage("Internal type error in MainUpdateFunction_CheckRegistry()");
                            return false;
                        }

                        // Check for restart_required
                        XmlNode restartNode;
                        try
                        {
                            restartNode = xmlNode.SelectSingleNode("restart_required");
                        }
                        catch
                        {
                            restartNode = null;
                        }

                        // restart_required is compared case-insensitively with true and only read
                        // after a change, so check-only runs never report a restart.
                        if (null != restartNode)
                        {
                            if (restartNode.InnerText.ToLower().Equals("true"))
                            {
                                bRestart = true;
                            }
                        }

                        if (bRestart)
                        {
                            LogMessage("A reboot will be required for registry change to " + xmlName);
                        }

                        LogMessage("Registry item " + xmlName + " has been updated");
                        bUpdateNeeded = true;
                    }
                    finally
                    {
                        // The opened or created subkey is closed on every way out of this block,
                        // including the early returns.
                        if (null != rk)
                        {
                            rk.Close();
                            rk.Dispose();
                            rk = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage("Exception checking registry for " + xmlName + ": " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens the service control manager and the update service with full access, then stops,
        /// uninstalls and starts it as requested, in that order. The result is set by each stop or
        /// start step that runs and cleared by an uninstall failure, so a later successful start
        /// sets it back to true; handles are closed afterwards in any case.
        /// </summary>
        private bool ModifyUpdateService(bool bStop, bool bUninstall, bool bStart)
        {
            bool bRetVal = true;
            IntPtr schSCManager = IntPtr.Zero;
            IntPtr schService = IntPtr.Zero;

            try
            {
                schSCManager = Native.OpenSCManager(null, null, Native.SC_MANAGER_ALL_ACCESS);
                schService = Native.OpenService(schSCManager, UPDATE_SERVICE_NAME, Native.SERVICE_ALL_ACCESS);

                if (bStop)
                {
                    LogMessage("Stopping SELVELIA Update Helper Service");
                    // SERVICE_CONTROL_STOP sends the stop request; the call does not wait for the
                    // service to reach the stopped state.
                    if (Native.ControlService(schService, Native.SERVICE_CONTROL_STOP, out Native.SERVICE_STATUS info))
                    {
                        bRetVal = true;
                    }
                    else
                    {
                        LogMessage("Error " + Marshal.GetLastWin32Error().ToString() + " stopping SELVELIA Update Helper Service");
                        bRetVal = false;
                    }
                }

                if (bUninstall)
                {
                    LogMessage("Uninstalling SELVELIA Update Helper Service");
                    // A failed stop above stays reported.
                    if (!Native.DeleteService(schService))
                    {
                        LogMessage("Error " + Marshal.GetLastWin32Error().ToString() + " uninstalling SELVELIA Update Helper Service");
                        bRetVal = false;
                    }
                }

                if (bStart)
                {
                    LogMessage("Starting SELVELIA Update Helper Service");
                    if (Native.StartService(schService, 0, null))
                    {
                        bRetVal = true;
                    }
                    else
                    {
                        LogMessage("Error " + Marshal.GetLastWin32Error().ToString() + " starting SELVELIA Update Helper Service");
                        bRetVal = false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage("Exception modifying SELVELIA Update Helper Service: " + ex.Message);
                bRetVal = false;
            }

            try
            {
                if (IntPtr.Zero != schService)
                {
                    Native.CloseServiceHandle(schService);
                }
                if (IntPtr.Zero != schSCManager)
                {
                    Native.CloseServiceHandle(schSCManager);
                }
            }
            catch (Exception ex)
            {
                LogMessage("Exception closing service handles: " + ex.Message);
                bRetVal = false;
            }

            return bRetVal;
        }

        /// <summary>
        /// Creates the update service as its own process with automatic start and normal error
        /// control, running servicePath wrapped in quotes so spaces in the Program Files path do
        /// not split it. The service is not started here, and true means only that CreateService
        /// returned a handle.
        /// </summary>
        private bool InstallUpdateService(string servicePath)
        {
            bool bRetVal = false;
            IntPtr schSCManager = IntPtr.Zero;
            IntPtr schService = IntPtr.Zero;

            try
            {
                schSCManager = Native.OpenSCManager(null, null, Native.SC_MANAGER_ALL_ACCESS);

                LogMessage("Installing SELVELIA Update Helper Service");

                schService = Native.CreateService(schSCManager,
                                                  UPDATE_SERVICE_NAME,
                                                  UPDATE_SERVICE_DISPLAY_NAME,
                                                  Native.SERVICE_ALL_ACCESS,
                                                  Native.SERVICE_WIN32_OWN_PROCESS,
                                                  Native.SERVICE_AUTO_START,
                                                  Native.SERVICE_ERROR_NORMAL,
                                                  "\"" + servicePath + "\"",
                                                  null,
                                                  0,
                                                  null,
                                                  null,
                                                  null);

                bRetVal = IntPtr.Zero != schService;
            }
            catch (Exception ex)
            {
                LogMessage("Exception installing SELVELIA Update Helper Service: " + ex.Message);
                bRetVal = false;
            }

            if (IntPtr.Zero != schService)
            {
                Native.CloseServiceHandle(schService);
            }
            if (IntPtr.Zero != schSCManager)
            {
                Native.CloseServiceHandle(schSCManager);
            }

            return bRetVal;
        }
    }
}
