/*
 * Gathers device details for an About screen and caches them for a view model to read. Identity,
 * firmware and version strings come on demand from a native info DLL, WMI queries and the
 * expansion driver. Cellular type, IMEI, battery and USB-C charger state are gathered by a startup
 * thread and then every 5 seconds by a timer, and are only read back through getters after
 * AboutViewModel's Update calls. A second thread probes for a barcode reader. Closing raises
 * bTimeToQuit and waits briefly for both the barcode thread and any EC read to finish.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows;
using System.Timers;
using System.Management;
using ST1AppDeviceSettings.ViewModels;

namespace ST1AppDeviceSettings.Models
{
    /// <summary>
    /// Owned by one AboutViewModel; the constructor starts both background threads, so the view
    /// model must call Closing when the screen goes away.
    /// </summary>
    class AboutModel
    {
        /// <summary>
        /// View model notified after each gather; its Update methods read the cached fields through
        /// the getters below.
        /// </summary>
        internal readonly AboutViewModel _avm;

        /// <summary>
        /// Checked once at construction; when false, every DLL-backed getter and the cell type
        /// lookup fall straight through to their error or default text.
        /// </summary>
        internal readonly bool bInfo_DLL_Present;

        /// <summary>
        /// Cooperative stop flag polled by the startup thread and the barcode sampling loop;
        /// nothing forces a thread to stop.
        /// </summary>
        internal bool bTimeToQuit;
        /// <summary>
        /// True while CheckForBarcodeThread runs; Closing waits on it.
        /// </summary>
        internal bool bThreadRunning;
        /// <summary>
        /// True while GatherEcInfo holds the EC driver open; Closing waits on it so the handle is
        /// closed before exit.
        /// </summary>
        internal bool bEcTalking;

        /// <summary>
        /// Created only by AboutStartupThread after the first gather, so it may still be null when
        /// Closing runs.
        /// </summary>
        private System.Timers.Timer timer;

        private SolidColorBrush redBrush;

        /// <summary>
        /// Codes returned by NativeDllInfo.GetCellType; a code matching none of these three leaves
        /// _cellType at its prior value.
        /// </summary>
        private const ushort CELL_TYPE_NONE = 0;
        private const ushort CELL_TYPE_SW = 29713;
        private const ushort CELL_TYPE_QU = 6;

        internal AboutModel(AboutViewModel avm)
        {
            _avm = avm;

            // we are not done initializing, but nothing here relies on bindings

            bTimeToQuit = false;
            // Only the file's presence is checked; if loading it still fails, the getters' catch
            // blocks turn the exception into error text.
            bInfo_DLL_Present = File.Exists(@"C:\Windows\System32\ST1DllInfo.dll");
            // Cellular and IMEI values start as error text so the UI shows something before the
            // first gather finishes.
            _cellType = Translations.Translate(Translations.StringError);
            _imeiVisibility = Visibility.Collapsed;
            _imei = Translations.Translate(Translations.StringError);

            // Highlight for USB-C readings below the thresholds in GatherEcInfo.
            redBrush = new SolidColorBrush(Colors.Red);

            // Background threads do not keep the process alive if the window closes without
            // Closing being called.
            Thread start_up_thread = new Thread(AboutStartupThread) { IsBackground = true };
            start_up_thread.Start();

            // Runs in parallel with the startup thread; it uses the expansion driver while the
            // other uses the native DLL and EC driver.
            Thread barcode_thread = new Thread(CheckForBarcodeThread) { IsBackground = true };
            barcode_thread.Start();
        }

        /// <summary>
        /// Blocks the caller for at most about 500 ms (50 polls of 10 ms); if the threads are still
        /// busy after that it returns anyway.
        /// </summary>
        internal void Closing()
        {
            // Null when the startup gather has not finished yet; then there is no timer to stop.
            if (timer != null)
                timer.Stop(); // just so it doesn't queue a bunch more events before we kill the thread

            bTimeToQuit = true;

            // give 500 msec to quit
            for(int i = 0; i < 50; i++)
            {
                // Both conditions must clear: the barcode loop exits within one 250 ms sleep after
                // the flag is set, and an EC read ends when GatherEcInfo returns.
                if (!bThreadRunning && !bEcTalking)
                    break;
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Runs once on a background thread so the slow native, netsh and EC calls never block the
        /// UI. The timer is created only after the first gather, so Closing can run while timer is
        /// still null; then no timer is started.
        /// </summary>
        private void AboutStartupThread()
        {
            GatherCellularInfo();
            GatherEcInfo();
            // Checked after the slow gathers so a screen closed meanwhile never gets a timer that
            // would keep ticking.
            if (bTimeToQuit)
                return;

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so TimerTick gathers and
            // notifies off the UI thread.
            timer = new System.Timers.Timer();
            timer.Elapsed += new ElapsedEventHandler(TimerTick);
            timer.Interval = 5000; // every 5 seconds
            timer.Start();

            // Pushes the first gathered values; later refreshes come from TimerTick.
            _avm.UpdateAboutCellularItems();
            _avm.UpdateUsbcCharger();
            _avm.UpdateBatteryStatus();
        }

        /// <summary>
        /// Each refresh runs both gathers in order, notifying the view model after each, with the
        /// same field writes as startup.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            GatherCellularInfo();
            _avm.UpdateAboutCellularItems();

            GatherEcInfo();
            _avm.UpdateUsbcCharger();
            _avm.UpdateBatteryStatus();
        }

        /// <summary>
        /// Uses the DLL's two-call pattern: a null buffer first to learn the length, then a buffer
        /// of that capacity. A failing first call means the value is not set; a failing second call
        /// or any exception gives error text.
        /// </summary>
        internal string SerialNumber {
            get {
                if (bInfo_DLL_Present)
                {
                    try {
                        UInt32 len = 0;
                        StringBuilder sb = new StringBuilder();

                        if (NativeDllInfo.GetSerialNumber(IntPtr.Zero, ref len)) {
                            // The length reported by the first call sizes the buffer so the second
                            // call can fill it.
                            sb.Capacity = (int)len;
                            if (NativeDllInfo.GetSerialNumber(sb, ref len)) {
                                return sb.ToString();
                            }
                        } else {
                            // if they page up past it, don't say it is an error, just not set
                            return Translations.Translate(Translations.StringNotSet);
                        }
                    }
                    catch { }
                }

                return Translations.Translate(Translations.StringError);
            }
        }

        /// <summary>
        /// Same two-call pattern as SerialNumber: a failing length query gives not-set text,
        /// anything else failing gives error text.
        /// </summary>
        internal string ModelNumber
        {
            get {
                if (bInfo_DLL_Present)
                {
                    try {
                        UInt32 len = 0;
                        StringBuilder sb = new StringBuilder();

                        if (NativeDllInfo.GetModelNumber(IntPtr.Zero, ref len)) {
                            sb.Capacity = (int)len;
                            if (NativeDllInfo.GetModelNumber(sb, ref len)) {
                                return sb.ToString();
                            }
                        } else {
                            return Translations.Translate(Translations.StringNotSet);
                        }
                    }
                    catch { }
                }

                return Translations.Translate(Translations.StringError);
            }
        }

        /// <summary>
        /// Same two-call pattern; a failing length query gives not-set text.
        /// </summary>
        internal string Uuid {
            get {
                if (bInfo_DLL_Present)
                {
                    try {
                        UInt32 len = 0;
                        StringBuilder sb = new StringBuilder();

                        if (NativeDllInfo.GetUuid(IntPtr.Zero, ref len)) {
                            sb.Capacity = (int)len;
                            if (NativeDllInfo.GetUuid(sb, ref len)) {
                                return sb.ToString();
                            }
                        } else {
                            return Translations.Translate(Translations.StringNotSet);
                        }
                    }
                    catch { }
                }

                return Translations.Translate(Translations.StringError);
            }
        }

        /// <summary>
        /// Same two-call pattern; a failing length query gives not-set text.
        /// </summary>
        internal string OriginalOsVersion {
            get {
                if (bInfo_DLL_Present)
                {
                    try {
                        UInt32 len = 0;
                        StringBuilder sb = new StringBuilder();

                        if (NativeDllInfo.GetOriginalOsVersion(IntPtr.Zero, ref len)) {
                            sb.Capacity = (int)len;
                            if (NativeDllInfo.GetOriginalOsVersion(sb, ref len)) {
                                return sb.ToString();
                            }
                        } else {
                            return Translations.Translate(Translations.StringNotSet);
                        }
                    }
                    catch { }
                }

                return Translations.Translate(Translations.StringError);
            }
        }

        /// <summary>
        /// Same two-call pattern, but a failing length query reports none instead of not set.
        /// </summary>
        internal string PatchOsVersion {
            get {
                if (bInfo_DLL_Present) {
                    try {
                        UInt32 len = 0;
                        StringBuilder sb = new StringBuilder();

                        if (NativeDllInfo.GetPatchOsVersion(IntPtr.Zero, ref len)) {
                            sb.Capacity = (int)len;
                            if (NativeDllInfo.GetPatchOsVersion(sb, ref len)) {
                                return sb.ToString();
                            }
                        } else {
                            return Translations.Translate(Translations.StringNone);
                        }
                    }
                    catch { }
                }

                return Translations.Translate(Translations.StringError);
            }
        }

        /// <summary>
        /// Unlike the getters above, a failing length query here is reported as error text, not as
        /// not set.
        /// </summary>
        internal string BiosProductName {
            get {
                if (bInfo_DLL_Present) {
                    try {
                        UInt32 len = 0;
                        StringBuilder sb = new StringBuilder();

                        if (NativeDllInfo.GetBiosProductName(IntPtr.Zero, ref len)) {
                            sb.Capacity = (int)len;
                            if (NativeDllInfo.GetBiosProductName(sb, ref len)) {
                                return sb.ToString();
                            }
                        }
                    }
                    catch { }
                }

                return Translations.Translate(Translations.StringError);
            }
        }

        internal string BiosVersion {
            get {
                if (bInfo_DLL_Present) {
                    try {
                        UInt32 len = 0;
                        StringBuilder sb = new StringBuilder();

                        if (NativeDllInfo.GetBiosVersion(IntPtr.Zero, ref len)) {
                            sb.Capacity = (int)len;
                            if (NativeDllInfo.GetBiosVersion(sb, ref len)) {
                                return sb.ToString();
                            }
                        }
                    }
                    catch { }
                }

                return Translations.Translate(Translations.StringError);
            }
        }

        /// <summary>
        /// Splits the 16-bit version into high and low bytes, low byte padded to two digits: 0x0105
        /// gives "1.05", 0x0A07 gives "10.07". The raw value is also stored on the view model as a
        /// side effect.
        /// </summary>
        internal string EcVersion {
            get {
                if (bInfo_DLL_Present) {
                    try {
                        ushort ec_ver;

                        if (NativeDllInfo.GetEcVersion(out ec_ver)) {
                            _avm.EcVersionRaw = ec_ver;
                            return (ec_ver >> 8).ToString() + "." + (ec_ver & 0xff).ToString("D2");
                        }
                    }
                    catch { }
                }

                return Translations.Translate(Translations.StringError);
            }
        }

        /// <summary>
        /// Same two-call pattern; any failure, including the length query, gives error text.
        /// </summary>
        internal string MotherboardVersion {
            get {
                if (bInfo_DLL_Present) {
                    try {
                        UInt32 len = 0;
                        StringBuilder sb = new StringBuilder();

                        if (NativeDllInfo.GetBoardRev(IntPtr.Zero, ref len)) {
                            sb.Capacity = (int)len;
                            if (NativeDllInfo.GetBoardRev(sb, ref len)) {
                                return sb.ToString();
                            }
                        }
                    }
                    catch { }
                }

                return Translations.Translate(Translations.StringError);
            }
        }

        /// <summary>
        /// Returns the Name of the first Win32_Processor instance found, disposing the WMI objects
        /// on both paths; no instances or any WMI exception gives error text.
        /// </summary>
        internal string ProcessorType
        {
            get {
                try {
                    string scopeString = "localhost";
                    var scope = new ManagementScope(string.Format(@"\\{0}\root\CIMV2", scopeString), null);
                    scope.Connect();
                    ObjectQuery q = new ObjectQuery("SELECT Name FROM Win32_Processor");
                    ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher(scope, q);

                    ManagementObjectCollection collection = objectSearcher.Get();

                    foreach (ManagementObject item in collection)
                    {
                        string ret_val = String.Format("{0}", item["Name"]);
                        item.Dispose();
                        collection.Dispose();
                        objectSearcher.Dispose();

                        return ret_val;
                    }

                    collection.Dispose();
                    objectSearcher.Dispose();
                }
                catch { }

                return Translations.Translate(Translations.StringError);
            }
        }

        /// <summary>
        /// Scans Win32_DiskDrive for the first disk whose DeviceID contains "DRIVE0" (such as
        /// \\.\PHYSICALDRIVE0) and returns its model; no match gives error text.
        /// </summary>
        internal string SsdModel
        {
            get {
                try {
                    ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                    ManagementObjectCollection collection = objectSearcher.Get();
                    foreach (ManagementObject wmi_HD in collection)
                    {
                        if (wmi_HD["DeviceID"].ToString().Contains("DRIVE0"))
                        {
                            string model = wmi_HD["MODEL"].ToString();
                            wmi_HD.Dispose();
                            collection.Dispose();
                            objectSearcher.Dispose();
                            return model;
                        }
                        wmi_HD.Dispose();
                    }
                    collection.Dispose();
                    objectSearcher.Dispose();
                }
                catch { }

                return Translations.Translate(Translations.StringError);
            }
        }

        /// <summary>
        /// Same disk match as SsdModel, shown in both decimal and binary units. A Size of
        /// 512110190592 bytes formats as "512.11 GB (476.94 GiB)"; each number is padded to width
        /// 5.
        /// </summary>
        internal string SsdCapacity
        {
            get {
                try {
                    ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                    ManagementObjectCollection collection = objectSearcher.Get();
                    foreach (ManagementObject wmi_HD in collection)
                    {
                        if (wmi_HD["DeviceID"].ToString().Contains("DRIVE0"))
                        {
                            // A disk without a Size value makes this cast throw, and the catch
                            // turns that into error text.
                            UInt64 ssd_bytes = ((UInt64)wmi_HD["Size"]);
                            wmi_HD.Dispose();
                            collection.Dispose();
                            objectSearcher.Dispose();
                            return string.Format("{0,5:#.00} GB ({1,5:#.00} GiB)", ssd_bytes / (double)1000000000, ssd_bytes / (double)(1024 * 1024 * 1024));
                        }
                        wmi_HD.Dispose();
                    }
                    collection.Dispose();
                    objectSearcher.Dispose();
                }
                catch { }

                return Translations.Translate(Translations.StringError);
            }
        }

        string _cellType;
        internal string CellType
        {
            get {
                return _cellType;
            }
        }

        string _imei;
        internal string Imei
        {
            get {
                return _imei;
            }
        }

        Visibility _imeiVisibility;
        internal Visibility    ImeiVisibility
        {
            get { return _imeiVisibility; }
        }

        /// <summary>
        /// Sets _cellType from the native DLL, then, once a supported modem has made the IMEI row
        /// visible, runs netsh to read the IMEI. _imeiVisibility is only ever set to Visible here,
        /// so once shown the netsh query repeats on every tick.
        /// </summary>
        private void GatherCellularInfo()
        {
            if (bInfo_DLL_Present)
            {
                try {
                    UInt16 cell_type = 0x0000;
                    // A failing call is read as no modem, not as an error; only an exception gives
                    // error text.
                    if (NativeDllInfo.GetCellType(ref cell_type))
                    {
                        switch(cell_type)
                        {
                            case CELL_TYPE_NONE:
                                _cellType = Translations.Translate(Translations.StringNone);
                                break;

                            case CELL_TYPE_SW:
                                _cellType = Translations.Translate(Translations.StringSierra);
                                _imeiVisibility = Visibility.Visible;
                                break;

                            case CELL_TYPE_QU:
                                _cellType = Translations.Translate(Translations.StringQuectel);
                                _imeiVisibility = Visibility.Visible;
                                break;
                        }
                    }
                    else
                        _cellType = Translations.Translate(Translations.StringNone);
                }
                catch
                {
                    _cellType = Translations.Translate(Translations.StringError);
                }
            }

            // Runs even when the DLL is absent, but then _imeiVisibility is still Collapsed from
            // the constructor and this is skipped.
            if (Visibility.Visible == _imeiVisibility)
            {
                try
                {
                    Process nProcess = new Process();
                    nProcess.StartInfo.CreateNoWindow  = true;
                    nProcess.StartInfo.UseShellExecute = false;
                    nProcess.StartInfo.RedirectStandardOutput = true;
                    nProcess.StartInfo.RedirectStandardError = true;
                    nProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    nProcess.StartInfo.FileName  = @"C:\Windows\System32\netsh.exe";
                    nProcess.StartInfo.Arguments = "mbn show interfaces";

                    if (nProcess.Start())
                    {
                        // Output is read only after the process exits within 3 seconds; on timeout
                        // _imei keeps its previous value.
                        if (nProcess.WaitForExit(3000))
                        {
                            StringBuilder sb = new StringBuilder();
                            while (!nProcess.StandardOutput.EndOfStream)
                            {
                                string line = nProcess.StandardOutput.ReadLine();
                                // Joining lines with spaces lets the checks below match across
                                // what were separate output lines.
                                sb.Append(line + " ");
                            }

                            string mbn_output = sb.ToString();

                            // Continues only if the output shows a GSM interface together with one
                            // of the two supported modem vendor and model strings.
                            if ((mbn_output.Contains(": GSM") &&
                                 mbn_output.Contains(": Sierra Wireless, Incorporated") &&
                                 mbn_output.Contains(": Sierra Wireless EM7411")) ||
                                (mbn_output.Contains(": Quectel") &&
                                 mbn_output.Contains(": EM06-E")))
                            {
                                int first_gsm_index = mbn_output.IndexOf(": GSM");
                                // Parses only when ": GSM" occurs exactly once; with several
                                // interfaces the IMEI cannot be tied to one, so _imei is left as
                                // it was.
                                if (mbn_output.IndexOf(": GSM", first_gsm_index + 1) < 0)
                                {
                                    // first and last GSM are the same
                                    int end_index = mbn_output.IndexOf(": Sierra Wireless, Incorporated", first_gsm_index);
                                    if (end_index < 0) {
                                        end_index = mbn_output.IndexOf(": Quectel", first_gsm_index);
                                    }
                                    // If no vendor line follows the GSM line, end_index stays -1,
                                    // the count is negative, Substring throws, and the catch
                                    // leaves _imei unchanged.
                                    int count = (end_index - first_gsm_index);
                                    mbn_output = mbn_output.Substring(first_gsm_index, count);

                                    // Splitting on colons and spaces isolates each value; for
                                    // example "IMEI : 123456789012345" yields the token
                                    // "123456789012345".
                                    string[] tokens = mbn_output.Split(new char[] { ':', ' ' });
                                    foreach(string token in tokens)
                                    {
                                        // The first token of exactly 15 ASCII digits is taken as
                                        // the IMEI.
                                        if (15 == token.Length)
                                        {
                                            bool all_numeric = true;
                                            foreach (char c in token)
                                            {
                                                if ('0' > c || c > '9')
                                                {
                                                    all_numeric = false;
                                                    break;
                                                }
                                            }
                                            if (all_numeric)
                                            {
                                                _imei = token;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    nProcess.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Written only by CheckForBarcodeThread; null or empty means the probe has not finished.
        /// </summary>
        internal string _barcodeType;
        internal string BarcodeType
        {
            get {
                if (!String.IsNullOrEmpty(_barcodeType))
                    return _barcodeType;

                // Shown until the barcode thread stores a result, about 5 seconds at most after
                // construction.
                return Translations.Translate(Translations.StringSearching);
            }
        }

        /// <summary>
        /// Reads one byte from the expansion driver and shows it as the upper bits, a dot, the low
        /// two bits, then hex: 0x0D (13) gives "3.1 (0x0D)". The invalid sentinel gives none; a
        /// failed open or exception gives error text.
        /// </summary>
        internal string ExpansionId
        {
            get {
                try {
                    // C code and service set expansion DIP switch reading before driver loads,
                    // but since the other calls below all
                    // rely on the driver, and since we got the SystemSetup read first,
                    // we can assume this is ready by the time we get here
                    ExpansionDriverAccess expDriver = new ExpansionDriverAccess();
                    // The handle is closed right after the single read, so each call opens and
                    // closes the driver.
                    if (!expDriver.OpenDriver())
                        return Translations.Translate(Translations.StringError);

                    UInt32 exp_id = expDriver.GetExpansionID();
                    expDriver.CloseDriver();

                    if (Native.EXPANSION_ID_INVALID == exp_id)
                        return Translations.Translate(Translations.StringNone);

                    // Shifting right by 2 drops the low two bits, which are shown separately.
                    uint middle_bit = exp_id >> 2;
                    uint low_two = exp_id & 0x03;

                    return middle_bit.ToString() + "." + low_two.ToString() + " (0x" + exp_id.ToString("X2") + ")";
                }
                catch {
                    return Translations.Translate(Translations.StringError);
                }
            }
        }

        Visibility _UsbcChargerVisibility = Visibility.Collapsed;
        string _UsbcChargerVolts;
        Brush  _UsbcChargerVoltsColor = SystemColors.WindowTextBrush;
        FontWeight _UsbcChargerVoltsWeight = SystemFonts.MessageFontWeight;
        string _UsbcChargerWatts;
        Brush _UsbcChargerWattsColor = SystemColors.WindowTextBrush;
        FontWeight _UsbcChargerWattsWeight = SystemFonts.MessageFontWeight;
        Visibility _UsbcChargerRequirementVisibility = Visibility.Collapsed;

        string _Battery1Status;
        string _Battery1LearnMore;
        string _Battery2Status;
        string _Battery2LearnMore;

        /// <summary>
        /// Reads battery and USB-C charger state from the EC driver into cached fields. bEcTalking
        /// brackets the whole read so Closing can wait for it.
        /// </summary>
        private void GatherEcInfo()
        {
            bEcTalking = true;

            EcDriverAccess ecDriver = new EcDriverAccess();
            if (ecDriver.OpenDriver())
            {
                // The flag picks the battery: true fills the first battery's fields, false the
                // second.
                ecDriver.GetBatteryStatus(true, out _Battery1Status, out _Battery1LearnMore);
                ecDriver.GetBatteryStatus(false, out _Battery2Status, out _Battery2LearnMore);

                bool bIsUsbCharger;
                int millivolts;
                int milliamps;
                ecDriver.GetUsbcChargerStatus(out bIsUsbCharger, out millivolts, out milliamps);

                // Closed before formatting so the EC handle is held only while reading.
                ecDriver.CloseDriver();

                if (bIsUsbCharger)
                {
                    _UsbcChargerVisibility = Visibility.Visible;
                    // A negative millivolt reading means the charger reading failed.
                    if (0 > millivolts)
                    {
                        _UsbcChargerVolts = Translations.Translate(Translations.StringError);
                        _UsbcChargerWatts = "";
                        _UsbcChargerRequirementVisibility = Visibility.Collapsed;
                    }
                    else if (millivolts <= 5000 && 0 == milliamps)
                    {
                        _UsbcChargerVolts = "5 " + Translations.Translate(Translations.StringAboutUsbcChargerVolts);
                        _UsbcChargerVoltsColor = this.redBrush;
                        _UsbcChargerVoltsWeight = FontWeights.Bold;
                        _UsbcChargerWatts = "";
                        _UsbcChargerRequirementVisibility = Visibility.Visible;
                    }
                    else
                    {
                        bool bShowChargeRequirement = false;

                        // Millivolts are shown in volts: 15000 becomes "15", 20500 becomes "20.5".
                        // The trailing comma joins it to the second value in the UI.
                        _UsbcChargerVolts = ((double)millivolts / 1000).ToString() + " " + Translations.Translate(Translations.StringAboutUsbcChargerVolts) + ", ";
                        // Below 20000 mV the volts are shown red and bold and the requirement note
                        // is turned on.
                        if (millivolts >= 20000)
                        {
                            _UsbcChargerVoltsColor = SystemColors.WindowTextBrush;
                            _UsbcChargerVoltsWeight = SystemFonts.MessageFontWeight;
                        }
                        else
                        {
                            bShowChargeRequirement = true;
                            _UsbcChargerVoltsColor = this.redBrush;
                            _UsbcChargerVoltsWeight = FontWeights.Bold;
                        }

                        // The raw value is divided by 1000 and shown with the watts label; below
                        // 60000 it is red and bold. For 15000 mV and 3000 this gives "15" and "3",
                        // both red, with the note visible.
                        _UsbcChargerWatts = ((double)milliamps / 1000).ToString() + " " + Translations.Translate(Translations.StringAboutUsbcChargerWatts);
                        if (milliamps >= 60000)
                        {
                            _UsbcChargerWattsColor = SystemColors.WindowTextBrush;
                            _UsbcChargerWattsWeight = SystemFonts.MessageFontWeight;
                        }
                        else
                        {
                            bShowChargeRequirement = true;
                            _UsbcChargerWattsColor = this.redBrush;
                            _UsbcChargerWattsWeight = FontWeights.Bold;
                        }

                        // The note shows if either value is below its threshold and hides only
                        // when both pass.
                        if (bShowChargeRequirement)
                        {
                            _UsbcChargerRequirementVisibility = Visibility.Visible;
                        }
                        else
                        {
                            _UsbcChargerRequirementVisibility = Visibility.Collapsed;
                        }
                    }
                }
                else
                {
                    _UsbcChargerVisibility = Visibility.Collapsed;
                    _UsbcChargerRequirementVisibility = Visibility.Collapsed;
                }
            }
            else
            {
                _Battery1Status = Translations.Translate(Translations.StringError);
                _Battery1LearnMore = "";
                _Battery2Status = Translations.Translate(Translations.StringError);
                _Battery2LearnMore = "";
                _UsbcChargerVisibility = Visibility.Visible;
                _UsbcChargerVolts = Translations.Translate(Translations.StringError);
                _UsbcChargerWatts = "";
                _UsbcChargerRequirementVisibility = Visibility.Collapsed;
            }

            bEcTalking = false;
        }

        internal Visibility UsbcChargerVisibility
        {
            get {
                return _UsbcChargerVisibility;
            }
        }

        internal string UsbcChargerVolts
        {
            get {
                return _UsbcChargerVolts;
            }
        }

        internal Brush UsbcChargerVoltsColor
        {
            get {
                return _UsbcChargerVoltsColor;
            }
        }
        internal FontWeight UsbcChargerVoltsWeight
        {
            get {
                return _UsbcChargerVoltsWeight;
            }
        }

        internal string UsbcChargerWatts
        {
            get {
                return _UsbcChargerWatts;
            }
        }

        internal Brush UsbcChargerWattsColor
        {
            get {
                return _UsbcChargerWattsColor;
            }
        }
        internal FontWeight UsbcChargerWattsWeight
        {
            get {
                return _UsbcChargerWattsWeight;
            }
        }

        internal Visibility UsbcChargerRequirementVisibility
        {
            get {
                return _UsbcChargerRequirementVisibility;
            }
        }

        internal string Battery1Status
        {
            get {
                return _Battery1Status;
            }
        }

        internal string Battery1LearnMore
        {
            get {
                return _Battery1LearnMore;
            }
        }

        internal string Battery2Status
        {
            get {
                return _Battery2Status;
            }
        }

        internal string Battery2LearnMore
        {
            get {
                return _Battery2LearnMore;
            }
        }

        /// <summary>
        /// Powers the barcode reader if the expansion driver allows it, then polls every 250 ms for
        /// up to 5 seconds for its USB device. It stores the result in _barcodeType and notifies
        /// the view model once, on every path.
        /// </summary>
        internal void CheckForBarcodeThread()
        {
            const uint SAMPLING_MILLISECONDS = 5000;

            bThreadRunning = true;

            try {
                bool bFoundBarcode = false;
                ExpansionDriverAccess expDriver = new ExpansionDriverAccess();
                if ( expDriver.OpenDriver())
                {
                    bool powerOffWhenDone = false;
                    // Remembers whether this call powered the reader so it is powered off only if
                    // this thread turned it on.
                    if (expDriver.PowerBarcode(true))
                    {
                        powerOffWhenDone = true;
                    }

                    Stopwatch timer = new Stopwatch();
                    timer.Start();

                    // Stops early when Closing sets bTimeToQuit; the 250 ms sleep bounds how long
                    // that takes.
                    while(!bTimeToQuit && timer.ElapsedMilliseconds < SAMPLING_MILLISECONDS)
                    {
                        Thread.Sleep(250);
                        // Checks for a USB device with this vendor and product ID string; the
                        // first match ends the loop.
                        if (Native.USBDevicePresent("VID_05E0&PID_1900"))
                        {
                            bFoundBarcode = true;
                            _barcodeType = Translations.Translate(Translations.StringBarcodeTypePL5000);
                            break;
                        }
                    }
                    timer.Stop();

                    // Reaching the time limit or being asked to quit without a match both report
                    // none.
                    if (!bFoundBarcode)
                        _barcodeType = Translations.Translate(Translations.StringNone);

                    if (powerOffWhenDone)
                    {
                        expDriver.PowerBarcode(false);
                    }

                    expDriver.CloseDriver();
                }
                else
                {
                    _barcodeType = Translations.Translate(Translations.StringError);
                }
            }
            catch (Exception)
            {
                _barcodeType = Translations.Translate(Translations.StringError);
            }

            // Called after every outcome, including failures, so the searching text is always
            // replaced.
            _avm.UpdateBarcodeText();
            // Cleared last so Closing keeps waiting until the view model update has been made.
            bThreadRunning = false;
        }
    }

    /// <summary>
    /// Wraps a handle to the expansion driver; INVALID_HANDLE_VALUE marks it closed, and every call
    /// checks that before use.
    /// </summary>
    class ExpansionDriverAccess : Native
    {
        private IntPtr hExpIdDriver;

        internal ExpansionDriverAccess()
        {
            hExpIdDriver = new IntPtr(INVALID_HANDLE_VALUE);
        }

        /// <summary>
        /// Overwrites any handle already held without closing it, so callers pair each OpenDriver
        /// with one CloseDriver.
        /// </summary>
        internal bool OpenDriver()
        {
            hExpIdDriver = Native.OpenDriver(Native.CLSID_STR_SELVELIA_EXP);

            return new IntPtr(INVALID_HANDLE_VALUE) != hExpIdDriver;
        }

        /// <summary>
        /// Resets the handle to the sentinel after closing, so a second call does nothing.
        /// </summary>
        internal void CloseDriver()
        {
            if (new IntPtr(INVALID_HANDLE_VALUE) != hExpIdDriver)
            {
                Native.CloseHandle(hExpIdDriver);
                hExpIdDriver = new IntPtr(INVALID_HANDLE_VALUE);
            }
        }

        // ECSPI talks so can't use from GP thread
        internal UInt32 GetExpansionID()
        {
            UInt32 ret_len = 0;

            byte exp_id = 0; // we know it is one byte

            // A closed handle returns the invalid sentinel, which callers treat as no expansion.
            if (new IntPtr(INVALID_HANDLE_VALUE) == hExpIdDriver)
                return Native.EXPANSION_ID_INVALID;

            // The IOCTL takes no input and writes one byte into exp_id; a failed call also returns
            // the sentinel.
            if (!Native.DeviceIoControl(hExpIdDriver, Native.SELVELIA_EXP_IOCTL_GET_EXP_ID, 
                                 IntPtr.Zero, 0,
                                 ref exp_id, (uint)System.Runtime.InteropServices.Marshal.SizeOf(exp_id),
                                 ref ret_len, IntPtr.Zero))
                return Native.EXPANSION_ID_INVALID;

            return exp_id;
        }

        /// <summary>
        /// Sends the requested power state as the IOCTL input and returns whether the driver
        /// accepted it; a closed handle returns false without calling the driver.
        /// </summary>
        internal bool PowerBarcode(bool powerUp)
        {
            UInt32 ret_len = 0;

            if (new IntPtr(INVALID_HANDLE_VALUE) == hExpIdDriver)
                return false;

            // Marshal.SizeOf of a bool gives 4, the size of the unmanaged BOOL, so the driver
            // receives a 4-byte input buffer.
            return Native.DeviceIoControl(hExpIdDriver, Native.SELVELIA_EXP_IOCTL_POWER_BARCODE,
                                 ref powerUp, (uint)System.Runtime.InteropServices.Marshal.SizeOf(powerUp),
                                 IntPtr.Zero, 0,
                                 ref ret_len, IntPtr.Zero);
        }
    }
}
