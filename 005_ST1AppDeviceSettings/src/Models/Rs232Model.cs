/*
 * Keeps the RS232 settings of two ports in step with values set through Rs232ViewModel. The
 * built-in port is configured through the I/O driver, and the dock port through the CBUS fields of
 * an FTDI chip's EEPROM. Property setters only change a desired value and signal an event. A
 * background thread started in the constructor wakes on that event or once a second, and writes
 * any desired value that differs from its last-read hardware copy. On each pass it also runs a
 * debounced state machine for dock presence and refreshes COM port names held under the current
 * user's registry key. Closing stops the loop and waits for the driver to close.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using FTD2XX_NET;
using Microsoft.Win32;
using ST1AppDeviceSettings.ViewModels;

namespace ST1AppDeviceSettings.Models
{
    class Rs232Model
    {
        /// <summary>
        /// NotDetected, DetectedCantOpen and Detected are both raw scan results in HasDockRs232 and
        /// settled values of myDock. The three Transition values are only ever held by myDock,
        /// until DOCK_PRESENT_DEBOUNCE_TIME passes. The declaration order matters: the Detected
        /// case uses "&lt;= DetectedCantOpen" to mean anything that is not Detected.
        /// </summary>
        private enum DockState { NotDetected = 0, DetectedCantOpen, Detected, ArriveTransition, ReconfigureTransition, LeaveTransition };
        private readonly Rs232ViewModel _rvm;
        /// <summary>
        /// Cleared by Closing from another thread; volatile so the loop sees the change on its next
        /// check.
        /// </summary>
        private volatile bool keepRunning = true;
        /// <summary>
        /// Set while ConfigThread owns the driver; Closing polls it to know when the loop has
        /// finished.
        /// </summary>
        private volatile bool threadRunning;
        /// <summary>
        /// Lets a property setter wake the loop at once instead of waiting up to
        /// TIME_BETWEEN_THREAD_ITERATIONS ms; auto-reset, so each Set releases one wait.
        /// </summary>
        private readonly AutoResetEvent trigger;
        private const int TIME_BETWEEN_THREAD_ITERATIONS = 1000;

        /// <summary>
        /// Each setting has a pair: the desired value from the UI and the *InHw copy last read from
        /// hardware. Any difference causes a write on the next pass. Voltages are held in the
        /// numeric values of PIN9_VOLTAGE.
        /// </summary>
        private byte _builtinConfig;
        private byte _builtinConfigInHw;
        private uint _builtinVoltage;
        private uint _builtinVoltageInHw;
        private byte _dockConfig;
        private byte _dockConfigInHw;
        private uint _dockVoltage;
        private uint _dockVoltageInHw;

        private const string REGISTRY_PATH = @"Software\DorneBex\Settings\RS232";
        private const string BUILTIN_PORT_KEY = @"BuiltinPortName";
        private const string DOCK_PORT_KEY = @"DockPortName";
        private const string BUILTIN_LOCATION_KEY = @"BuiltinLocation";
        private const string DOCK_LOCATION_KEY = @"DockLocation";
        /// <summary>
        /// Defaults only; GetStoredLocation replaces them with registry values when present.
        /// </summary>
        private const uint BUILTIN_FTDI_LOCATION = 0x25;    // SELVELIA.6 CPU = 0x15;  SELVELIA.5 CPU = 0x25
        private const uint DOCK_FTDI_LOCATION = 0x281;      // SELVELIA.6 CPU = 0x180; SELVELIA.5 CPU = 0x281 or 0x301, 
                        // location (and USB hub port number) should be invariant on this ft231x chip independent of the 9-pin's mode
        private const uint DOCK_PRESENT_DEBOUNCE_TIME = 11000;              // [ms]
        /// <summary>
        /// Loaded once, at the start of ConfigThread, and used for every FTDI open by location.
        /// </summary>
        private uint _builtinFtdiLocation;
        private uint _dockFtdiLocation;

        /// <summary>
        /// Restarted whenever a dock state is entered or confirmed. The Transition states compare
        /// its elapsed time with DOCK_PRESENT_DEBOUNCE_TIME.
        /// </summary>
        private readonly Stopwatch stopwatchDock;
        /// <summary>
        /// Persistent dock state between passes; it starts as NotDetected, the enum's zero value.
        /// </summary>
        private DockState myDock;

        private bool _builtinPresent;
        private bool _dockPresent;
        private bool _showError;
        private bool _dockNotConfigurable;
        /// <summary>
        /// These start as "" so the Equals calls in GetComName and in the name setters never run on
        /// null.
        /// </summary>
        private string _errorText = "";
        private string _savedBuiltinName = "";
        private string _BuiltinComName = "";
        private string _savedDockName = "";
        private string _DockComName = "";

        /// <summary>
        /// In the config bytes, Input means neither 0x02 nor 0x04 is set, RI_Power means 0x02 is
        /// set, and Track_DTR is read from 0x04, which the getters test first.
        /// </summary>
        internal enum PIN9 { Input, RI_Power, Track_DTR };
        /// <summary>
        /// The member values are also the raw numbers kept in the voltage fields, so a cast
        /// converts in both directions.
        /// </summary>
        internal enum PIN9_VOLTAGE { _5V = 5400, _12V = 12400};

        internal Rs232Model(Rs232ViewModel rs232ViewModel)
        {
            _rvm = rs232ViewModel;
            // It starts unsignaled; ConfigThread signals it after setup, so the first pass runs
            // without the one-second wait.
            trigger = new AutoResetEvent(false);        // initialize as non-signaled
            stopwatchDock = new Stopwatch();

            // A background thread, so it does not keep the process alive if Closing is never
            // called; it runs in STA.
            Thread obThread = new Thread(new ThreadStart(ConfigThread)) { IsBackground = true };
            obThread.SetApartmentState(ApartmentState.STA);
            obThread.Start();
        }

        internal void Closing()
        {
            // Clearing keepRunning and setting the event wakes the loop at once. The loop still
            // keeps going while servicingDockConfig is above zero, which can be up to 8 more
            // passes.
            keepRunning = false;
            trigger.Set();
            // Polls every 100 ms, up to 150 times (15 s). If the thread has not finished by then,
            // this returns anyway.
            for (int ix = 0; ix < 150; ++ix)        // wait up to 15 seconds
            {
                Thread.Sleep(TIME_BETWEEN_THREAD_ITERATIONS / 10);
                if (!threadRunning)
                    break;
            }
        }

        private void ConfigThread()
        {
            // Counts the passes (about one second each) during which the busy cursor stays on and
            // the loop may not exit. A built-in write raises it to at least 2, and a dock write
            // raises it to 8.
            uint servicingDockConfig = 0;
            Rs232DriverAccess ro;
            // A single FTDI instance is reused. Every helper opens it by location and closes it
            // again before returning.
            FTDI fo = new FTDI();
            bool first = true;

            _builtinFtdiLocation = GetStoredLocation(true);
            _dockFtdiLocation = GetStoredLocation(false);
            _savedBuiltinName = GetStoredPortName(true);
            _savedDockName = GetStoredPortName(false);

            threadRunning = true;
            ro = new Rs232DriverAccess();
            // The result is not checked here; HasBuiltinRs232 tests IsOpen and reports the error.
            ro.OpenDriver();
            // Also copies the hardware values into the desired fields, so the first pass finds no
            // difference and writes nothing.
            BuiltinPresent = HasBuiltinRs232(ro);
            trigger.Set();

            // when arriving on FormClosed, keepRunning gets set to false so we will see "false" at the next opportunity...  (maybe up to 1 second later)
            while (keepRunning || servicingDockConfig > 0)
            {
                // Returns early when signaled, or after 1000 ms otherwise; in both cases one full
                // pass follows.
                trigger.WaitOne(TIME_BETWEEN_THREAD_ITERATIONS);

                if (servicingDockConfig > 0)
                {
                    // For example, 8 set by a dock write reaches 0 after eight passes; only at
                    // that moment is the cursor override cleared.
                    servicingDockConfig--;
                    if (servicingDockConfig <= 0)   // using this override during the existing sleep time instead might be less robust
                    {
                        try
                        {
                            // The cursor belongs to the UI thread, so the change is marshaled
                            // through the dispatcher. Any exception, such as Application.Current
                            // being null during shutdown, is caught and ignored.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                Mouse.OverrideCursor = null;
                            }));
                        }
                        catch { }
                    }
                }

                if (BuiltinPresent)
                {
                    // Refreshes the displayed COM name on every pass while the built-in port is
                    // present.
                    GetComName(true, fo);
                    // SetBuiltinConfig reads the byte back, so after a successful write the two
                    // match and no write happens on the next pass. After a failure they can still
                    // differ, and the write is retried on every pass.
                    if (_builtinConfig != _builtinConfigInHw)
                    {
                        if (servicingDockConfig < 2)
                            servicingDockConfig = 2;
                        if (false == SetBuiltinConfig(ro))
                            ErrorText = Translations.Translate(Translations.StringRs232ErrorIoDriver);
                    }
                    if (_builtinVoltage != _builtinVoltageInHw)
                    {
                        if (servicingDockConfig < 2)
                            servicingDockConfig = 2;       // 2 seconds
                        if (false == SetBuiltinVoltage(ro))
                            ErrorText = Translations.Translate(Translations.StringRs232ErrorIoDriver);
                    }
                }

                // Runs on every pass so the debounce timers keep advancing. On the first pass,
                // first asks for an immediate decision instead of a debounce.
                DockPresent = HasDockRs232(fo, first);

                if (DockPresent)
                {
                    GetComName(false, fo);
                    // A change to either the pin mode or the voltage leads to one EEPROM write
                    // that sets all three CBUS fields.
                    if (_dockConfig != _dockConfigInHw || _dockVoltage != _dockVoltageInHw)
                    {
                        // The counter is only ever raised, never shortened. The cursor is set once
                        // and then left in place until the counter runs out.
                        if (servicingDockConfig < 8)                // 9-pin config change could take up to 8 seconds...
                        {
                            servicingDockConfig = 8;
                            try
                            {
                                if (Mouse.OverrideCursor == null)       // need to stay at delay-cursor during the entire change
                                {
                                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        Mouse.OverrideCursor = Cursors.AppStarting;
                                    }));
                                }
                            }
                            catch { }
                        }
                        // On success, SetDockConfig moves myDock to ReconfigureTransition and
                        // cycles the port, so the dock still counts as present while it
                        // re-enumerates. On failure _dockConfigInHw is unchanged and the write is
                        // retried on the next pass.
                        SetDockConfig(fo);
                    }
                }

                if (first)
                {
                    first = false;
                    // Runs only once, after the first full pass has set presence and COM names.
                    _rvm.UpdateTreeViews();     // handles the treeviews on their first population called by BuiltinPortViewModel
                }
                // Com1..Com9 only dependencies could be covered by the io driver, 
                //   but this app ignores any data-handling that might require a driver load (so long as the io driver is fully installed)

            }

            // The driver is closed only after the loop ends. Clearing threadRunning afterwards
            // lets Closing return.
            ro.CloseDriver();
            threadRunning = false;
        }

        // handles the GetConfig too because this driver worked even when the flavor driver has never been loaded at all
        private bool HasBuiltinRs232(Rs232DriverAccess da)
        {
            // The built-in port counts as present only when the driver is open and GetIoId returns
            // 1. If the handle is open but the ID differs, it returns false and shows no error. If
            // a read fails, the driver preset (0) is stored, and it is still copied into the
            // desired value, so no write follows.
            bool avail = false;
            if (da != null && da.IsOpen())
            {
                byte id;
                if (da.GetIoId(out id) && id == 0x01)       // it is still a very likely check
                {
                    avail = true;
                    if (false == da.GetConfig(out _builtinConfigInHw))
                        ErrorText = Translations.Translate(Translations.StringRs232ErrorIoDriver);
                    _builtinConfig = _builtinConfigInHw;        // after below bit extractions, builtinConfig should match ready-window's initial values for controls
                    if (false == da.GetVoltage(out _builtinVoltageInHw))
                        ErrorText = Translations.Translate(Translations.StringRs232ErrorIoDriver);
                    _builtinVoltage = _builtinVoltageInHw;
                }
            }
            else
            {
                ShowError = true;                       // initially
                ErrorText = Translations.Translate(Translations.StringRs232ErrorIoDriver);
            }
            return avail;
        }

        /// <summary>
        /// Works in two phases. A scan first produces a raw DockState, and then myDock moves
        /// according to that result and the stopwatch. Returns true whenever myDock is anything
        /// other than NotDetected, transitions included. This keeps DockPresent steady while the
        /// chip re-enumerates.
        /// </summary>
        private bool HasDockRs232(FTDI fd, bool forceImmediate)
        {
            uint numberDevices = 0;
            uint numberDevicesRecheck = 0;
            bool hardwareDockConfigFailure = false;
            DockState rs232FTDItype = DockState.NotDetected;
            FTDI.FT_DEVICE_INFO_NODE[] devices;

            if (fd == null)
                rs232FTDItype = DockState.NotDetected;
            else if (FT_STATUS.FT_OK == fd.GetNumberOfDevices(ref numberDevices) && numberDevices > 0)
            {
                devices = new FTDI.FT_DEVICE_INFO_NODE[numberDevices];
                try
                {
                    if (FT_STATUS.FT_OK == fd.GetDeviceList(devices))
                    {
                        // If the device count changes between the list call and this recheck, the
                        // list is not trusted, and the previous myDock is used as the raw result.
                        // That value may be a Transition state, which none of the cases below act
                        // on.
                        fd.GetNumberOfDevices(ref numberDevicesRecheck);
                        if (numberDevices == numberDevicesRecheck)
                        {
                            for (uint ix = 0; ix < numberDevices; ++ix)        // display for all ports, in case it's not exactly what we expected...
                            {
                                // A device matches only if it sits at the dock location, is not at
                                // the built-in location, is an X-series chip and has this exact
                                // description. Only then is its EEPROM opened and read.
                                if (devices[ix].LocId != _builtinFtdiLocation && devices[ix].LocId == _dockFtdiLocation
                                    && devices[ix].Type == FTDI.FT_DEVICE.FT_DEVICE_X_SERIES && devices[ix].Description.Equals("FT231X USB UART"))
                                {
                                    FTDI.FT_XSERIES_EEPROM_STRUCTURE rs232cfg = new FTDI.FT_XSERIES_EEPROM_STRUCTURE();
                                    if (FT_STATUS.FT_OK == fd.OpenByLocation(_dockFtdiLocation))
                                    {
                                        if (FT_STATUS.FT_OK == fd.ReadXSeriesEEPROM(rs232cfg))
                                        {
                                            // Only when all three CBUS fields hold 6 or 7 is the
                                            // result Detected. Any other value marks a
                                            // configuration failure, which stops the fallback
                                            // below from reporting DetectedCantOpen. If
                                            // OpenByLocation itself fails, neither outcome is set.
                                            if (7 == rs232cfg.Cbus0 || 6 == rs232cfg.Cbus0)
                                            {
                                                if (7 == rs232cfg.Cbus1 || 6 == rs232cfg.Cbus1)
                                                {
                                                    if (7 == rs232cfg.Cbus2 || 6 == rs232cfg.Cbus2)
                                                    {
                                                        rs232FTDItype = DockState.Detected;
                                                    }
                                                }
                                            }
                                            if (DockState.Detected != rs232FTDItype)
                                                hardwareDockConfigFailure = true;
                                        }
                                        else
                                            hardwareDockConfigFailure = true;
                                        fd.Close();
                                        if (DockState.Detected == rs232FTDItype)
                                            break;
                                    }
                                }
                            }
                        }
                        else
                        {                                   // just keep previous state during USB transition
                            rs232FTDItype = myDock;
                        }
                        // This is a count-based fallback for a chip that is listed but could not
                        // be opened. With 2 devices, the result is DetectedCantOpen. With 1
                        // device, it is DetectedCantOpen only when the built-in port was not
                        // found. Otherwise the result stays NotDetected.
                        if (DockState.NotDetected == rs232FTDItype && !hardwareDockConfigFailure)
                        {
                            if (2 == numberDevices)
                                rs232FTDItype = DockState.DetectedCantOpen;
                            else if (1 == numberDevices && !BuiltinPresent) // builtin in OpenDriver could fail with ftdi also still installed
                                rs232FTDItype = DockState.DetectedCantOpen;
                        }
                    }
                }
                catch { }
            }

            // Enter DetectedCantOpen or Detected right away only when forceImmediate is set.
            // Otherwise go through ArriveTransition. If the immediate EEPROM read fails, myDock
            // stays NotDetected, and the next pass (with forceImmediate false) starts
            // ArriveTransition.
            switch (myDock)
            {
                case DockState.NotDetected:
                    if (rs232FTDItype == DockState.DetectedCantOpen)
                    {
                        if (forceImmediate)
                        {
                            myDock = rs232FTDItype;
                            DockNotConfigurable = true;
                            ErrorText = Translations.Translate(Translations.StringRs232CloseOtherApps);
                            _rvm.UpdateVisibility();
                        }
                        else 
                            myDock = DockState.ArriveTransition;
                        stopwatchDock.Restart();
                    }
                    else if (rs232FTDItype == DockState.Detected)
                    {
                        if (forceImmediate)
                        {
                            if (GetDockConfig(fd))
                                myDock = rs232FTDItype;
                        }
                        else 
                            myDock = DockState.ArriveTransition;
                        stopwatchDock.Restart();
                    }
                    break;
                // While the chip still cannot be opened, the stopwatch is restarted on every pass.
                // A later LeaveTransition is therefore timed from the last confirming pass. Moving
                // to Detected happens at once if the EEPROM can be read.
                case DockState.DetectedCantOpen:
                    if (rs232FTDItype == DockState.NotDetected)         // quit state immediately, no debounce at this time
                        myDock = DockState.LeaveTransition;
                    else if (rs232FTDItype == DockState.Detected)
                    {
                        if (GetDockConfig(fd)) {                        // quit state immediately, no debounce at this time
                            myDock = DockState.Detected;
                            DockNotConfigurable = false;
                            ErrorText = "";
                            _rvm.UpdateVisibility();
                        }
                    }
                    else
                        stopwatchDock.Restart();
                    break;
                case DockState.Detected:
                    // Any result other than Detected starts LeaveTransition without restarting the
                    // stopwatch; the restarts on confirming passes already give it a fresh base.
                    if (rs232FTDItype <= DockState.DetectedCantOpen)        // quit state immediately, no debounce at this time
                        myDock = DockState.LeaveTransition;
                    else                                                // includes case where we repetitively detect Detected...
                        stopwatchDock.Restart();
                    break;
                // handles two debounce states
                //       for the same situation, treats "rs232detected but can't open" differently.... so we can lock immediately into the harshly restrictive mode.
                case DockState.ArriveTransition:
                    // The stopwatch is not restarted here. Whichever of Detected or
                    // DetectedCantOpen the scan reports once more than 11000 ms have passed is the
                    // one committed. For example, arrival at 0 s and a scan showing Detected at 12
                    // s leads to an EEPROM read and then Detected.
                    switch (rs232FTDItype)
                    {
                        case DockState.Detected:
                            if (stopwatchDock.ElapsedMilliseconds > DOCK_PRESENT_DEBOUNCE_TIME) {
                                if (GetDockConfig(fd))
                                    myDock = rs232FTDItype;
                            }
                            break;
                        case DockState.DetectedCantOpen:
                            if (stopwatchDock.ElapsedMilliseconds > DOCK_PRESENT_DEBOUNCE_TIME)
                            {
                                myDock = rs232FTDItype;
                                DockNotConfigurable = true;
                                ErrorText = Translations.Translate(Translations.StringRs232CloseOtherApps);
                                _rvm.UpdateVisibility();
                            }
                            break;
                        case DockState.NotDetected:
                            // A disappearance during arrival goes to LeaveTransition on the same
                            // timer. If 11000 ms have already passed, the state settles on the
                            // next pass.
                            myDock = DockState.LeaveTransition;
                            break;
                    }
                    break;
                case DockState.ReconfigureTransition:
                case DockState.LeaveTransition:
                    // Nothing changes until more than 11000 ms have passed since the last restart;
                    // then the state settles on the current scan result. After SetDockConfig
                    // cycles the port, this holds presence for about 11 s. Moving to Detected here
                    // does not reread the EEPROM; the values from SetDockConfig's read-back are
                    // kept.
                    if (stopwatchDock.ElapsedMilliseconds > DOCK_PRESENT_DEBOUNCE_TIME)
                    {
                        switch (rs232FTDItype)
                        {
                            case DockState.Detected:
                                myDock = DockState.Detected;
                                DockNotConfigurable = false;
                                ErrorText = "";
                                _rvm.UpdateVisibility();
                                break;
                            case DockState.DetectedCantOpen:
                                myDock = DockState.DetectedCantOpen;
                                DockNotConfigurable = true;
                                ErrorText = Translations.Translate(Translations.StringRs232CloseOtherApps);
                                _rvm.UpdateVisibility();
                                break;
                            case DockState.NotDetected:
                                myDock = DockState.NotDetected;
                                DockNotConfigurable = false;
                                ErrorText = "";
                                _rvm.UpdateVisibility();
                                // The stopwatch is stopped only when the dock has finally gone.
                                stopwatchDock.Stop();
                                break;
                        }
                    }
                    break;
            }

            return (DockState.NotDetected != myDock);
        }

        private bool SetBuiltinConfig(Rs232DriverAccess da)
        {
            bool success = false;
            // Short-circuit order: the read-back runs only after a successful write. Success also
            // requires the read-back to equal the desired byte. A failed read-back stores the
            // driver's preset of 0 in _builtinConfigInHw, so the next pass tries again.
            if (da != null && da.IsOpen() && da.SetConfig(_builtinConfig) && da.GetConfig(out _builtinConfigInHw) && _builtinConfig == _builtinConfigInHw)
                success = true;
            return success;
        }

        private bool SetBuiltinVoltage(Rs232DriverAccess da)
        {
            bool success = false;
            // Same write, read back and compare sequence as SetBuiltinConfig, applied to the
            // voltage pair.
            if (da != null && da.IsOpen() && da.SetVoltage(_builtinVoltage) && da.GetVoltage(out _builtinVoltageInHw) && _builtinVoltage == _builtinVoltageInHw)
                success = true;
            return success;
        }

        /// <summary>
        /// Reads the current EEPROM and changes only the three CBUS fields. Each field is set to 7
        /// for one choice and 6 for every other: Cbus0 is 7 only for Input, Cbus1 is 7 only for
        /// RI_Power, and Cbus2 is 7 only for _5V. The EEPROM is then written, read back and decoded
        /// into the *InHw fields. Returns false if the open, the read or the write fails.
        /// </summary>
        private bool SetDockConfig(FTDI fd)
        {
            bool success = false;
            FTDI.FT_XSERIES_EEPROM_STRUCTURE rs232cfg = new FTDI.FT_XSERIES_EEPROM_STRUCTURE();
            if (FT_STATUS.FT_OK == fd.OpenByLocation(_dockFtdiLocation))
            {
                try
                {
                    if (FT_STATUS.FT_OK == fd.ReadXSeriesEEPROM(rs232cfg))
                    {
                        if (PIN9.Input == DockPin9)         // Cbus0 setting...     from https://www.ftdichip.com/Support/Documents/ProgramGuides/AN_124_User_Guide_For_FT_PROG.pdf
                            rs232cfg.Cbus0 = 0x07;
                        else
                            rs232cfg.Cbus0 = 0x06;

                        if (PIN9.RI_Power == DockPin9)      // Cbus1 setting...
                            rs232cfg.Cbus1 = 0x07;

                        else
                            rs232cfg.Cbus1 = 0x06;

                        if (PIN9_VOLTAGE._5V == DockPin9Voltage)  // Cbus2 setting...
                            rs232cfg.Cbus2 = 0x07;

                        else
                            rs232cfg.Cbus2 = 0x06;

                        if (FT_STATUS.FT_OK == fd.WriteXSeriesEEPROM(rs232cfg))
                        {
                            // Decoding the read-back gives 0, 2 or 4. These are the only values
                            // the DockPin9 setter puts in _dockConfig, so a good write makes the
                            // pair equal. For example, RI_Power gives Cbus0=6 and Cbus1=7, which
                            // decodes to 2.
                            if (FT_STATUS.FT_OK == fd.ReadXSeriesEEPROM(rs232cfg))
                            {
                                // Cbus0 configuration 
                                if (0x07 == rs232cfg.Cbus0)
                                    _dockConfigInHw = 0;
                                else if (0x07 == rs232cfg.Cbus1)  // expected for RI
                                    _dockConfigInHw = 2;
                                else
                                    _dockConfigInHw = 4;

                                // Cbus2 configuration
                                if (0x07 == rs232cfg.Cbus2)
                                    _dockVoltageInHw = (uint)PIN9_VOLTAGE._5V;
                                else
                                    _dockVoltageInHw = (uint)PIN9_VOLTAGE._12V;
                            }
                            else
                                ErrorText = Translations.Translate(Translations.StringRs232ErrorIoDriver);
                            // Reached even if the read-back failed. The debounce state is entered
                            // and the stopwatch restarted before the port is cycled, so the chip's
                            // disappearance is not reported as removal.
                            myDock = DockState.ReconfigureTransition; // debounce state
                            stopwatchDock.Restart();
                            fd.CyclePort();
                            success = true;
                        }
                        else
                            ErrorText = Translations.Translate(Translations.StringRs232ErrorIoDriver);
                    }
                    else
                        ErrorText = Translations.Translate(Translations.StringRs232ErrorIoDriver);
                }
                catch { }
                finally
                {
                    // The device is closed on every path, including after an exception caught
                    // above.
                    fd.Close();
                }
            }
            return success;
        }

        /// <summary>
        /// Decodes the EEPROM the same way as SetDockConfig. It then copies both decoded values
        /// into the desired fields, so no write is triggered, and refreshes the dock pin 9
        /// controls. Callers change myDock only when this returns true.
        /// </summary>
        private bool GetDockConfig(FTDI fd)
        {
            bool success = false;
            FTDI.FT_XSERIES_EEPROM_STRUCTURE rs232cfg = new FTDI.FT_XSERIES_EEPROM_STRUCTURE();
            if (FT_STATUS.FT_OK == fd.OpenByLocation(_dockFtdiLocation))
            {
                try
                {
                    if (FT_STATUS.FT_OK == fd.ReadXSeriesEEPROM(rs232cfg))
                    {
                        // Cbus0 configuration 
                        if (0x07 == rs232cfg.Cbus0)
                            _dockConfigInHw = 0;
                        else if (0x07 == rs232cfg.Cbus1)  // expected for RI
                            _dockConfigInHw = 2;
                        else
                            _dockConfigInHw = 4;

                        // Cbus2 configuration
                        if (0x07 == rs232cfg.Cbus2)
                            _dockVoltageInHw = (uint)PIN9_VOLTAGE._5V;
                        else
                            _dockVoltageInHw = (uint)PIN9_VOLTAGE._12V;

                        _dockConfig = _dockConfigInHw;      // after bit extractions, dockConfig should match ready-window's initial values for controls
                        _dockVoltage = _dockVoltageInHw;
                        _rvm.UpdateDockPin9UI();
                        success = true;
                    }
                    else
                        ErrorText = Translations.Translate(Translations.StringRs232ErrorIoDriver);
                }
                catch { }
                finally
                {
                    fd.Close();
                }
            }
            return success;
        }

        private uint GetStoredLocation(bool builtin)
        {
            // Returns the built-in default if the key is missing, the value is empty, or
            // Convert.ToUInt32 throws. The exception is caught before any assignment takes place.
            uint location = builtin ? BUILTIN_FTDI_LOCATION : DOCK_FTDI_LOCATION;
            try
            {
                string softwareKeyName = REGISTRY_PATH;
                using (RegistryKey softwareKey = Registry.CurrentUser.OpenSubKey(softwareKeyName))
                {
                    if (softwareKey != null)
                    {
                        string keyName = builtin ? BUILTIN_LOCATION_KEY : DOCK_LOCATION_KEY;
                        object obj = softwareKey.GetValue(keyName);
                        if (obj != null && !obj.ToString().Equals(""))
                            location = Convert.ToUInt32(obj);
                    }
                }
            }
            catch
            { }

            return location;
        }

        private string GetStoredPortName(bool builtin)
        {
            string portname = "";
            try
            {
                string softwareKeyName = REGISTRY_PATH;
                using (RegistryKey softwareKey = Registry.CurrentUser.OpenSubKey(softwareKeyName))
                {
                    if (softwareKey != null)
                    {
                        string keyName = builtin ? BUILTIN_PORT_KEY : DOCK_PORT_KEY;
                        // Convert.ToString returns "" for a missing (null) value, so the result is
                        // never null.
                        portname = Convert.ToString(softwareKey.GetValue(keyName));
                    }
                }
            }
            catch
            { }

            return portname;
        }

        private void SetStoredPortName(bool builtin, string name)
        {
            try
            {
                string softwareKeyName = REGISTRY_PATH;
                // CreateSubKey opens the key or creates it if needed. Any registry exception is
                // ignored, so a failed save goes unreported.
                using (RegistryKey softwareKey = Registry.CurrentUser.CreateSubKey(softwareKeyName))
                {
                    if (softwareKey != null)
                    {
                        string keyName = builtin ? BUILTIN_PORT_KEY : DOCK_PORT_KEY;
                        softwareKey.SetValue(keyName, name);
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// First shows the saved name. It then asks the FTDI chip at that port's location for its
        /// current COM name. If the name is new and not empty, it is saved and the displayed name
        /// is reread from the registry, so the UI shows what the registry actually holds. If the
        /// chip cannot be opened, only the saved name is shown.
        /// </summary>
        private void GetComName(bool builtin, FTDI fd)
        {
            uint location = builtin ? _builtinFtdiLocation : _dockFtdiLocation;
            string savedName = builtin ? _savedBuiltinName : _savedDockName;
            string newName;
            bool comNameInBothPlaces = false;
            if (builtin)
                BuiltinComName = _savedBuiltinName;
            else
                DockComName = _savedDockName;

            if (fd == null)
                return;
            if (FT_STATUS.FT_OK == fd.OpenByLocation(location))
            {
                string comName;
                if (FT_STATUS.FT_OK == fd.GetCOMPort(out comName))
                {
                    if (comName.Equals(savedName))
                        comNameInBothPlaces = true;
                    else if (!comName.Equals(""))
                    {
                        SetStoredPortName(builtin, comName);
                        newName = GetStoredPortName(builtin);
                        if (builtin)
                        {
                            BuiltinComName = newName;
                            _savedBuiltinName = newName;
                        }
                        else
                        {
                            DockComName = newName;
                            _savedDockName = newName;
                        }
                        comNameInBothPlaces = true;
                    }
                }
                fd.Close();
            }
            // The comparison runs after the update above, so it uses the name just stored. If both
            // ports now hold the same saved name, the other port's name is cleared. For example,
            // if the dock reports COM5 while the built-in port was saved as COM5, the built-in
            // name becomes "".
            if (_savedBuiltinName.Equals(_savedDockName))        // the order of these checks matters...  on purpose...
            {
                if (comNameInBothPlaces)
                {
                    if (builtin)
                    {
                        SetStoredPortName(false, "");
                        DockComName = "";
                        _savedDockName = "";
                    }
                    else
                    {
                        SetStoredPortName(true, "");
                        BuiltinComName = "";
                        _savedBuiltinName = "";
                    }
                }
            }
        }

        //
        //     binding storage and handling
        //

        internal string ErrorText
        {
            get { return _errorText; }
            // Notifies the view model on every assignment, even when the text has not changed.
            set
            {
                _errorText = value;
                _rvm.UpdateErrorText();
            }
        }

        internal bool BuiltinPresent
        {
            get { return _builtinPresent; }
            set
            {
                // Notifies only on a real change, so calling this on every pass costs nothing
                // while presence is steady.
                if (_builtinPresent != value)
                {
                    _builtinPresent = value;
                    _rvm.UpdateVisibility();
                }
            }
        }

        internal bool DockPresent
        {
            get { return _dockPresent; }
            set
            {
                if (_dockPresent != value)
                {
                    _dockPresent = value;
                    _rvm.UpdateVisibility();
                    // Only a change to present also repositions the tree views; a change to absent
                    // only updates visibility.
                    if (value)                          // transition cases following a REMOVAL from the never-visible-when-not-present state
                        _rvm.UpdateTreeViews();     // handles BuiltinPortViewModel, (long) wait to move treeviews back to the top (longer than 2xring time)
                }
            }
        }

        internal bool ShowError
        {
            get { return _showError; }
            set
            {
                if (_showError != value)
                {
                    _showError = value;
                    _rvm.UpdateVisibility();
                }
            }
        }

        internal bool DockNotConfigurable
        {
            get { return _dockNotConfigurable; }
            set
            {
                if (_dockNotConfigurable != value)
                {
                    _dockNotConfigurable = value;
                    _rvm.UpdateVisibility();
                }
            }
        }

        /// <summary>
        /// Bit 0x01 of the desired built-in byte. Like the other built-in setters, it only edits
        /// the desired value and wakes the loop, and the loop performs the driver write.
        /// </summary>
        internal bool BuiltinPortEnabled
        {
            get { return (_builtinConfig & 0x01) == 0x01; }
            set
            {
                _builtinConfig = value ? (byte)(_builtinConfig | 0x1) : (byte)(_builtinConfig & ~0x1);
                trigger.Set();
            }
        }

        internal bool BuiltinXvrTrackSleep
        {
            // Bit 0x10 of the desired built-in byte.
            get { return (_builtinConfig & 0x10) == 0x10; }
            set
            {
                _builtinConfig = value ? (byte)(_builtinConfig | 0x10) : (byte)(_builtinConfig & ~0x10);
                trigger.Set();
            }
        }

        internal bool BuiltinRiPowerTrackSleep
        {
            // Bit 0x08 of the desired built-in byte.
            get { return (_builtinConfig & 0x08) == 0x08; }
            set
            {
                _builtinConfig = value ? (byte)(_builtinConfig | 0x08) : (byte)(_builtinConfig & ~0x08);
                trigger.Set();
            }
        }

        internal PIN9 BuiltinPin9
        {
            get 
            { 
                // 0x04 is tested before 0x02, so the byte 0x06 that the Track_DTR setter below
                // produces reads back as Track_DTR.
                if ((_builtinConfig & 0x4) == 0x4) 
                    return PIN9.Track_DTR;
                else if ((_builtinConfig & 0x2) == 0x2)
                    return PIN9.RI_Power;
                else
                    return PIN9.Input; 
            }
            set
            {
                // The built-in Track_DTR value sets both 0x02 and 0x04. Other bits are kept, and
                // any value outside the three enum members changes nothing but still wakes the
                // loop.
                switch (value)
                {
                    case PIN9.Input:
                        _builtinConfig = (byte)(_builtinConfig & ~0x02);
                        _builtinConfig = (byte)(_builtinConfig & ~0x04);
                        break;
                    case PIN9.RI_Power:
                        _builtinConfig = (byte)(_builtinConfig | 0x02);
                        _builtinConfig = (byte)(_builtinConfig & ~0x04);
                        break;
                    case PIN9.Track_DTR:
                        _builtinConfig = (byte)(_builtinConfig | 0x02);
                        _builtinConfig = (byte)(_builtinConfig | 0x04);
                        break;
                }
                trigger.Set();
            }
        }

        internal PIN9_VOLTAGE BuiltinPin9Voltage
        {
            // Any stored number other than 12400, including the 0 left by a failed hardware read,
            // is shown as _5V.
            get { return (_builtinVoltage != (uint)PIN9_VOLTAGE._12V) ? PIN9_VOLTAGE._5V : PIN9_VOLTAGE._12V; }
            set {
                // Only the two enum values can ever be stored, whatever is passed in.
                _builtinVoltage = (uint)((value == PIN9_VOLTAGE._12V) ? PIN9_VOLTAGE._12V : PIN9_VOLTAGE._5V);
                trigger.Set();
            }
        }

        internal string BuiltinComName
        {
            get { return _BuiltinComName; }
            set 
            {
                // Notifies only on a change; GetComName assigns this on every pass.
                if (!_BuiltinComName.Equals(value))
                {
                    _BuiltinComName = value; 
                    _rvm.UpdateComNameText();
                }
            }
        }

        internal PIN9 DockPin9
        {
            get
            {
                if ((_dockConfig & 0x4) == 0x4)
                    return PIN9.Track_DTR;
                else if ((_dockConfig & 0x2) == 0x2)
                    return PIN9.RI_Power;
                else
                    return PIN9.Input;
            }
            set
            {
                // For the dock, Track_DTR sets only 0x04 and clears 0x02. This keeps _dockConfig
                // at 0, 2 or 4, the only values SetDockConfig and GetDockConfig decode.
                switch (value)
                {
                    case PIN9.Input:
                        _dockConfig = (byte)(_dockConfig & ~0x02);
                        _dockConfig = (byte)(_dockConfig & ~0x04);
                        break;
                    case PIN9.RI_Power:
                        _dockConfig = (byte)(_dockConfig | 0x02);
                        _dockConfig = (byte)(_dockConfig & ~0x04);
                        break;
                    case PIN9.Track_DTR:
                        _dockConfig = (byte)(_dockConfig & ~0x02);
                        _dockConfig = (byte)(_dockConfig | 0x04);
                        break;
                }
                trigger.Set();
            }
        }

        internal PIN9_VOLTAGE DockPin9Voltage
        {
            // Same mapping as BuiltinPin9Voltage: anything other than 12400 is shown as _5V.
            get { return (_dockVoltage != (uint)PIN9_VOLTAGE._12V) ? PIN9_VOLTAGE._5V : PIN9_VOLTAGE._12V; }
            set 
            {
                // Keeps _dockVoltage at one of the two values the EEPROM decode can produce, so a
                // good write makes the desired and hardware values equal.
                _dockVoltage = (uint)((value == PIN9_VOLTAGE._12V) ? PIN9_VOLTAGE._12V : PIN9_VOLTAGE._5V);
                trigger.Set();
            }
        }

        internal string DockComName
        {
            get { return _DockComName; }
            set
            {
                // Notifies only on a change, as BuiltinComName does.
                if (!_DockComName.Equals(value))
                {
                    _DockComName = value;
                    _rvm.UpdateComNameText();
                }
            }
        }
    }
}
