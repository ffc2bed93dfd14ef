/*
 * Runs a background state machine that brings one or two batteries to a charge level set in the
 * registry, then lets the device be shut down. The constructor reads the two targets and turns
 * them into charge bands in tenths of a percent. It then starts PrepBatteryThread, which polls the
 * driver object ec, refreshes readings in GatherPowerInfo and steps BatteryPrepAlgorithm. Each
 * phase calls ActiveOverrides to hide external power or to block charging or discharging per
 * battery, and LaunchBurnThreads adds load to speed up discharge. Setting PrepareBatteries wakes
 * the poller through eventNewRequest; Closing clears the shared flags and waits for the threads,
 * and Shutdown calls Closing before asking the hardware and then Windows to power off.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using ST1AppDeviceSettings.ViewModels;

namespace ST1AppDeviceSettings.Models
{
    /// <summary>
    /// State here is shared by the caller's thread, the polling thread and the burn threads. The
    /// volatile flags, the auto-reset event and the Interlocked counter are what pass signals
    /// between them; the shown code takes no locks.
    /// </summary>
    internal class MiscModel
    {
        /// <summary>
        /// Command-line switches, matched by substring against miscArgs in the constructor. Either
        /// prep switch starts preparation at once, and the manufacturing switch also turns off
        /// feeding of the watchdog.
        /// </summary>
        internal const string PREP_BATTERIES = "-battery";
        internal const string PREP_BATTERIES_MFG = "-mfgbattery";
        internal const string RESTART_RESTORE_ALL_DEFAULTS = "-restore_all_defaults";
        /// <summary>
        /// View model that is notified after each power reading and each error text change.
        /// </summary>
        internal readonly MiscViewModel _miscvm;
        internal bool _PrepareBatteries;
        /// <summary>
        /// False only when the manufacturing switch was given. ActiveOverrides then never feeds the
        /// watchdog, and when preparation ends the poller leaves both batteries blocked from
        /// charging instead of restoring normal operation.
        /// </summary>
        private readonly bool useWatchdog;

        /// <summary>
        /// Loop flag for PrepBatteryThread. The thread sets it true itself on start and Closing
        /// clears it, but the loop also keeps going while ec is open, so the driver is released
        /// before the thread ends.
        /// </summary>
        private volatile bool prepBatteryThreadWanted;
        /// <summary>
        /// Cleared only as the poller's very last step; Closing polls it to learn that the driver
        /// has been let go.
        /// </summary>
        private volatile bool prepBatteryThreadRunning;
        /// <summary>
        /// Keeps every burn thread looping. It is cleared in the NORMAL phase, when preparation is
        /// off and the driver is closed, and by Closing.
        /// </summary>
        private volatile bool burnThreadWanted;
        /// <summary>
        /// Number of live burn threads, changed only through Interlocked; Closing waits for it to
        /// reach zero.
        /// </summary>
        private volatile int burnThreadRunning;
        /// <summary>
        /// Set at the end of Closing. Shutdown clears it before launching shutdown.exe and stops
        /// relaunching once it reads true again.
        /// </summary>
        private volatile bool appShuttingDown;

        /// <summary>
        /// One driver handle used by the poller and by Shutdown. It is opened and closed many
        /// times, and its isOpen state decides which branch the poller takes.
        /// </summary>
        private readonly EcDriverAccess ec = new EcDriverAccess();
        /// <summary>
        /// Auto-reset event: one Set wakes one WaitOne early and then resets, so several Set calls
        /// made before the wait count as a single request.
        /// </summary>
        private readonly AutoResetEvent eventNewRequest;
        internal bool PresentExt;
        internal bool PresentB1;
        internal bool PresentB2;
        /// <summary>
        /// Charge in tenths of a percent, as the log lines divide by 10; for example 457 means
        /// 45.7%. It is refreshed only while the matching battery is not overridden.
        /// </summary>
        internal ushort ChargeLevelB1;
        internal ushort ChargeLevelB2;
        /// <summary>
        /// Cached test temperature. A value above BATT_TEMP_MAX counts as charging allowed;
        /// BATT_TEMP_COLD counts as charging blocked.
        /// </summary>
        private short TestTemperatureB1;
        private short TestTemperatureB2;
        /// <summary>
        /// Cached override states. True for a battery means it is kept from discharging; true for
        /// external power means the power is hidden.
        /// </summary>
        private bool OverrideB1;
        private bool OverrideB2;
        private bool OverrideExt;
        /// <summary>
        /// Read only by the poller, and only while the driver is open. When it is false, any phase
        /// is dropped at once.
        /// </summary>
        private bool DoorClosed;
        /// <summary>
        /// Time of the last ActiveOverrides call that asked to hide external power;
        /// GetExternalPowerStatus keeps reporting power as present for five seconds after it.
        /// </summary>
        private DateTime ExternalPowerWobble = DateTime.Now;

        /// <summary>
        /// True only when preparation is on, external power is present and each present battery
        /// lies in its wide target band. It is recomputed on every GatherPowerInfo.
        /// </summary>
        internal bool ReadyToShutdown;

        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that holds the two targets as DWORDs in whole percent.
        /// </summary>
        private const string REGISTRY_PATH = @"Software\Contoso Devices\Settings\Misc";
        private const string BATT1_TARGET = "Battery1TargetLevel";
        private const string BATT2_TARGET = "Battery2TargetLevel";
        /// <summary>
        /// Accepted range for the stored targets, in whole percent. A value outside it falls back
        /// to DEFAULT_PERCENTAGE.
        /// </summary>
        private const uint MIN_PERCENTAGE = 2;
        private const uint DEFAULT_PERCENTAGE = 40;
        private const uint MAX_PERCENTAGE = 98;

        /// <summary>
        /// Bands in tenths of a percent. The ideal band is idealMin to idealMin + 8, and the wider
        /// target band is idealMin - 50 to idealMin + 58. For example, 40% gives an ideal band of
        /// 400–408 and a target band of 350–458. The start value of 400 is kept if the registry
        /// can't be read.
        /// </summary>
        private uint idealPercentageMinBattery1 = 400;
        private uint targetPercentageMinBattery1;
        private uint idealPercentageMaxBattery1;
        private uint targetPercentageMaxBattery1;
        private uint idealPercentageMinBattery2 = 400;
        private uint targetPercentageMinBattery2;
        private uint idealPercentageMaxBattery2;
        private uint targetPercentageMaxBattery2;

        /// <summary>
        /// ActiveOverrides writes BATT_TEMP_COLD to block charging and BATT_TEMP_MAX + 1 to allow
        /// it. It compares the cached value against BATT_TEMP_MAX to tell which state is active.
        /// </summary>
        private const int BATT_TEMP_COLD = -10;
        private const int BATT_TEMP_MAX = 700;

        /// <summary>
        /// Current phase. Only the poller thread writes it; GetChargingStatus reads it.
        /// </summary>
        private PREP_PHASE prepper;
        /// <summary>
        /// NORMAL only chooses the next phase. CHARGE_* and DISCHARGE_* move a battery toward its
        /// band: BROAD stops under the target maximum and FINE under the ideal maximum. IDEAL and
        /// SOLO_IDEAL_* hold the level with charging blocked, and the SOLO_* phases are used when
        /// only one battery is present.
        /// </summary>
        private enum PREP_PHASE
        {
            NORMAL,
            CHARGE_BOTH,
            CHARGE_BATTERY_1,
            CHARGE_BATTERY_2,
            DISCHARGE_BATTERY_1_BROAD,
            DISCHARGE_BATTERY_2_BROAD,
            DISCHARGE_BATTERY_1_FINE,
            DISCHARGE_BATTERY_2_FINE,
            IDEAL,
            SOLO_CHARGE,
            SOLO_DISCHARGE,
            SOLO_IDEAL_BATTERY_1,
            SOLO_IDEAL_BATTERY_2,
        }

        internal string _errorText;


        /// <summary>
        /// The bands must be computed before the poller starts, because its first GatherPowerInfo
        /// and BatteryPrepAlgorithm compare readings against them.
        /// </summary>
        internal MiscModel(MiscViewModel miscViewModel, string miscArgs)
        {
            _errorText = "";
            _miscvm = miscViewModel;
            eventNewRequest = new AutoResetEvent(false);
            // Contains is a case-sensitive substring test, so a switch may appear anywhere in
            // miscArgs. Setting the property rather than the field also signals eventNewRequest,
            // so the poller's first wait returns at once.
            if (miscArgs.Contains(PREP_BATTERIES) || miscArgs.Contains(PREP_BATTERIES_MFG))
            {
                PrepareBatteries = true;
                Application.Current.MainWindow.WindowState = WindowState.Minimized;
            }
            // The manufacturing switch does not contain the plain switch as a substring, so the
            // watchdog stays on unless that exact switch is present.
            useWatchdog = !miscArgs.Contains(PREP_BATTERIES_MFG);

            // Get the configured percentages
            try
            {
                // CreateSubKey opens the key or creates it. On a first run it writes both
                // defaults, and later reads find them.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_PATH))
                {
                    // If the key is null, both targets keep their start value of 400 and go
                    // through the clamp below unchanged.
                    if (key != null)
                    {
                        bool fFoundB1 = false;
                        bool fFoundB2 = false;
                        // Scans the value names once so that only missing values get the default
                        // written. A target the user already stored is never overwritten here.
                        foreach (string valueName in key.GetValueNames())
                        {
                            if (valueName.Equals(BATT1_TARGET)) fFoundB1 = true;
                            else if (valueName.Equals(BATT2_TARGET)) fFoundB2 = true;
                        }
                        // Defaults are stored as DWORD so that Convert.ToUInt32 below reads back a
                        // number.
                        if (!fFoundB1) key.SetValue(BATT1_TARGET, DEFAULT_PERCENTAGE, RegistryValueKind.DWord);
                        if (!fFoundB2) key.SetValue(BATT2_TARGET, DEFAULT_PERCENTAGE, RegistryValueKind.DWord);

                        object battery1Target;
                        // The fallback in GetValue only matters if the value vanished between the
                        // write above and this read.
                        battery1Target = key.GetValue(BATT1_TARGET, DEFAULT_PERCENTAGE);
                        object battery2Target;
                        battery2Target = key.GetValue(BATT2_TARGET, DEFAULT_PERCENTAGE);

                        // Converts to tenths. A stored value that can't convert to uint throws
                        // into the empty catch. That battery, and battery 2 if battery 1 failed
                        // first, keeps its current value, and the finally block still clamps it.
                        idealPercentageMinBattery1 = Convert.ToUInt32(battery1Target) * 10;
                        idealPercentageMinBattery2 = Convert.ToUInt32(battery2Target) * 10;
                    }
                }
            }
            catch { }
            finally
            {
                // Runs even after an exception. For example, a stored 1 becomes 10, which is below
                // 20, so it is replaced by 400; a stored 98 becomes 980 and is kept.
                if (idealPercentageMinBattery1 < (MIN_PERCENTAGE * 10) || idealPercentageMinBattery1 > (MAX_PERCENTAGE * 10))
                {
                    idealPercentageMinBattery1 = DEFAULT_PERCENTAGE * 10;
                }
                if (idealPercentageMinBattery2 < (MIN_PERCENTAGE * 10) || idealPercentageMinBattery2 > (MAX_PERCENTAGE * 10))
                {
                    idealPercentageMinBattery2 = DEFAULT_PERCENTAGE * 10;
                }
            }
            //
            // Calculate
            //
            if (idealPercentageMinBattery1 >= 50) targetPercentageMinBattery1 = idealPercentageMinBattery1 - 50;
            else targetPercentageMinBattery1 = 0;
            // The guards keep uint subtraction from wrapping and cap the upper limits at 999.
            // After the clamp idealMin is at least 20, so a stored 2% gives targetMin 0. A stored
            // 98% gives targetMax 999 and idealMax 988.
            if (idealPercentageMinBattery1 <= 941) targetPercentageMaxBattery1 = idealPercentageMinBattery1 + 58;
            else targetPercentageMaxBattery1 = 999;
            if (idealPercentageMinBattery1 <= 991) idealPercentageMaxBattery1 = idealPercentageMinBattery1 + 8;
            else idealPercentageMaxBattery1 = 999;

            if (idealPercentageMinBattery2 >= 50) targetPercentageMinBattery2 = idealPercentageMinBattery2 - 50;
            else targetPercentageMinBattery2 = 0;
            if (idealPercentageMinBattery2 <= 941) targetPercentageMaxBattery2 = idealPercentageMinBattery2 + 58;
            else targetPercentageMaxBattery2 = 999;
            if (idealPercentageMinBattery2 <= 991) idealPercentageMaxBattery2 = idealPercentageMinBattery2 + 8;
            else idealPercentageMaxBattery2 = 999;

            // Notifies the view model once before any driver reading exists, so it starts from the
            // registry-derived state.
            _miscvm.UpdateBatteryPrep();

            // A background thread does not keep the process alive. Closing is what stops it in
            // order, after the driver is restored.
            Thread prepBatteryThread = new Thread(PrepBatteryThread) { IsBackground = true };
            prepBatteryThread.Start();
        }

        /// <summary>
        /// Each round sets all stop flags again and signals the poller, for up to 50 rounds of 100
        /// ms, about 5 s. It stops early once the poller and every burn thread report they have
        /// exited. appShuttingDown is set whether or not they did.
        /// </summary>
        internal void Closing()
        {
            for (int i = 0; i < 50; i++)
            {
                burnThreadWanted = false;
                prepBatteryThreadWanted = false;
                PrepareBatteries = false;
                // Set is called directly because the PrepareBatteries setter signals only on a
                // change, and the poller must wake even when preparation was already off.
                eventNewRequest.Set();

                // The poller ends only after ec is closed too, so this also waits for it to undo
                // the overrides and release the driver.
                if (!prepBatteryThreadRunning && burnThreadRunning == 0)
                {
                    // The count shows how many 100 ms rounds the wind-down took; for example, 7
                    // rounds are reported as 700 ms.
                    LogLine("Closing() completed in " + i.ToString() + " attempts (" + (i * 100).ToString() + " ms)");
                    break;
                }
                Thread.Sleep(100);
            }
            appShuttingDown = true;
        }

        /// <summary>
        /// Maps the current phase to 1 for charging, -1 for discharging or 0 for the chosen
        /// battery. For example, CHARGE_BATTERY_2 gives 0 for battery 1 and 1 for battery 2. IDEAL
        /// and the other battery's discharge phases match no case, so they give 0.
        /// </summary>
        internal int GetChargingStatus(bool battery1)
        {
            int retValCharging = 0;

            if (battery1)
            {
                switch (prepper)
                {
                    case PREP_PHASE.NORMAL:
                    case PREP_PHASE.SOLO_IDEAL_BATTERY_1:
                    case PREP_PHASE.SOLO_IDEAL_BATTERY_2:
                        break;
                    case PREP_PHASE.CHARGE_BOTH:
                    case PREP_PHASE.CHARGE_BATTERY_1:
                    case PREP_PHASE.SOLO_CHARGE:
                        retValCharging = 1;
                        break;
                    case PREP_PHASE.DISCHARGE_BATTERY_1_BROAD:
                    case PREP_PHASE.DISCHARGE_BATTERY_1_FINE:
                    case PREP_PHASE.SOLO_DISCHARGE:
                        retValCharging = -1;
                        break;
                }
            }
            else
            {
                switch (prepper)
                {
                    case PREP_PHASE.CHARGE_BOTH:
                    case PREP_PHASE.CHARGE_BATTERY_2:
                    case PREP_PHASE.SOLO_CHARGE:
                        retValCharging = 1;
                        break;
                    case PREP_PHASE.DISCHARGE_BATTERY_2_BROAD:
                    case PREP_PHASE.DISCHARGE_BATTERY_2_FINE:
                    case PREP_PHASE.SOLO_DISCHARGE:
                        retValCharging = -1;
                        break;
                    case PREP_PHASE.NORMAL:
                    case PREP_PHASE.SOLO_IDEAL_BATTERY_1:
                    case PREP_PHASE.SOLO_IDEAL_BATTERY_2:
                        break;
                }
            }

            return retValCharging;
        }

        /// <summary>
        /// Returns true for five seconds after the last call that hid external power, and the
        /// cached PresentExt after that. As long as hiding calls keep coming less than five seconds
        /// apart, the result stays true.
        /// </summary>
        internal bool GetExternalPowerStatus()
        {
            bool retValExternalPower = true;

            //  Only lie about external power for 5 seconds
            if ((DateTime.Now - ExternalPowerWobble).TotalSeconds > 5)
            {
                retValExternalPower = PresentExt;
            }

            return retValExternalPower;
        }

        /// <summary>
        /// Used while preparation is off: refreshes presence only, leaves charge levels and
        /// overrides alone, and clears ReadyToShutdown. The caller must have opened ec.
        /// </summary>
        void GatherMinimalPowerInfo()
        {
            PresentExt = ec.PresentExternal;
            PresentB1 = ec.PresentBattery1;
            PresentB2 = ec.PresentBattery2;
            ReadyToShutdown = false;

            _miscvm.UpdateBatteryPrep();
        }

        /// <summary>
        /// Reads each source only while its override is off, so an overridden battery keeps its
        /// last presence, charge and temperature. ActiveOverrides and BatteryPrepAlgorithm work on
        /// those cached values. It then recomputes ReadyToShutdown against the wide target bands.
        /// </summary>
        void GatherPowerInfo()
        {
            OverrideExt = ec.OverrideExternal;
            if(!OverrideExt)
            {
                PresentExt = ec.PresentExternal;
                LogLine("   External = " + (PresentExt ? "Present" : "Gone"));
            }
            OverrideB1 = ec.OverrideBattery1;
            if(!OverrideB1)
            {
                PresentB1 = ec.PresentBattery1;
                ChargeLevelB1 = ec.ChargeLevelBattery1;
                TestTemperatureB1 = ec.TestTemperatureBattery1;
                if (PresentB1)
                {
                    LogLine("   Battery 1 = " + ((double)ChargeLevelB1 / 10.0).ToString("F1") + "%");
                }
                else
                {
                    LogLine("   Battery 1 = Gone");
                }
            }
            OverrideB2 = ec.OverrideBattery2;
            if (!OverrideB2)
            {
                PresentB2 = ec.PresentBattery2;
                ChargeLevelB2 = ec.ChargeLevelBattery2;
                TestTemperatureB2 = ec.TestTemperatureBattery2;
                if (PresentB2)
                {
                    LogLine("   Battery 2 = " + ((double)ChargeLevelB2 / 10.0).ToString("F1") + "%");
                }
                else
                {
                    LogLine("   Battery 2 = Gone");
                }
            }
            // Cleared first so that any path not reaching an assignment below, such as missing
            // power or preparation off, reports not ready.
            ReadyToShutdown = false;
            if (PresentExt && PrepareBatteries)
            {
                // With a 40% target, B1 at 452 and B2 at 351 both lie in 350–458, so shutdown is
                // allowed. With only one battery present, only that one is checked.
                if(PresentB1 && PresentB2)
                {
                    if (ChargeLevelB1 >= targetPercentageMinBattery1 && ChargeLevelB1 <= targetPercentageMaxBattery1 &&
                        ChargeLevelB2 >= targetPercentageMinBattery2 && ChargeLevelB2 <= targetPercentageMaxBattery2)
                    {
                        ReadyToShutdown = true;
                    }
                }
                else if (PresentB1)
                {
                    if (ChargeLevelB1 >= targetPercentageMinBattery1 && ChargeLevelB1 <= targetPercentageMaxBattery1)
                    {
                        ReadyToShutdown = true;
                    }
                }
                else if (PresentB2)
                {
                    if (ChargeLevelB2 >= targetPercentageMinBattery2 && ChargeLevelB2 <= targetPercentageMaxBattery2)
                    {
                        ReadyToShutdown = true;
                    }
                }
            }
            // The view model is told after ReadyToShutdown is settled, so it sees the new readings
            // and the new readiness together.
            _miscvm.UpdateBatteryPrep();
        }

        /// <summary>
        /// The setter signals the poller only on a real change, so setting the same value again
        /// does not cut its wait short.
        /// </summary>
        internal bool PrepareBatteries
        {
            get
            {
                return _PrepareBatteries;
            }
            set
            {
                if (value != _PrepareBatteries)
                {
                    _PrepareBatteries = value;
                    eventNewRequest.Set();
                }
            }
        }

        /// <summary>
        /// Brings the driver to the requested mix in two passes: first it undoes each override
        /// whose flag is false, then it applies each one whose flag is true. Every write is retried
        /// up to 50 times with a 100 ms pause, about 5 s, until the read-back matches, and after
        /// that it moves on. Returns true if anything was written, which callers treat as "still
        /// settling, check again".
        /// </summary>
        bool ActiveOverrides(bool hideExternal, bool dontDischargeBattery1, bool dontChargeBattery1, bool dontDischargeBattery2, bool dontChargeBattery2)
        {
            bool changed = false;
            // Releases run before applies. So when the machine switches from draining one battery
            // to the other, the second battery is freed before the first is blocked, and both are
            // never blocked while external power stays hidden.
            if (!hideExternal && OverrideExt)
            {
                // Releasing external power also waits for it to read present again, not only for
                // the override to clear.
                for (int i = 0; i < 50; i++)
                {
                    ec.OverrideExternal = false;
                    Thread.Sleep(100);
                    OverrideExt = ec.OverrideExternal;
                    PresentExt = ec.PresentExternal;
                    if (!OverrideExt && PresentExt)
                        break;
                }
                changed = true;
                LogLine("External power - NORMAL");
            }
            if (!dontDischargeBattery1 && OverrideB1)
            {
                for (int i = 0; i < 50; i++)
                {
                    ec.OverrideBattery1 = false;
                    Thread.Sleep(100);
                    OverrideB1 = ec.OverrideBattery1;
                    PresentB1 = ec.PresentBattery1;
                    if (!OverrideB1 && PresentB1)
                        break;
                }
                changed = true;
                LogLine("Battery 1 - NORMAL");
            }
            // Charging counts as blocked while the cached temperature is at or below
            // BATT_TEMP_MAX. Allowing it again writes BATT_TEMP_MAX + 1 and checks the read-back
            // for that exact value.
            if (!dontChargeBattery1 && TestTemperatureB1 <= BATT_TEMP_MAX)
            {
                for (int i = 0; i < 50; i++)
                {
                    ec.TestTemperatureBattery1 = BATT_TEMP_MAX + 1;
                    Thread.Sleep(100);
                    TestTemperatureB1 = ec.TestTemperatureBattery1;
                    if ((BATT_TEMP_MAX + 1) == TestTemperatureB1)
                        break;
                }
                changed = true;
                LogLine("Battery 1 - NORMAL CHARGE");
            }
            if (!dontDischargeBattery2 && OverrideB2)
            {
                for (int i = 0; i < 50; i++)
                {
                    ec.OverrideBattery2 = false;
                    Thread.Sleep(100);
                    OverrideB2 = ec.OverrideBattery2;
                    PresentB2 = ec.PresentBattery2;
                    if (!OverrideB2 && PresentB2)
                        break;
                }
                changed = true;
                LogLine("Battery 2 - NORMAL");
            }
            if (!dontChargeBattery2 && TestTemperatureB2 <= BATT_TEMP_MAX)
            {
                for (int i = 0; i < 50; i++)
                {
                    ec.TestTemperatureBattery2 = BATT_TEMP_MAX + 1;
                    Thread.Sleep(100);
                    TestTemperatureB2 = ec.TestTemperatureBattery2;
                    if ((BATT_TEMP_MAX + 1) == TestTemperatureB2)
                        break;
                }
                changed = true;
                LogLine("Battery 2 - NORMAL CHARGE");
            }

            // The wobble timestamp is refreshed on every call that asks to hide external power,
            // even when the power was already hidden and nothing was written.
            if (hideExternal)
            {
                if (!OverrideExt)
                {
                    for (int i = 0; i < 50; i++)
                    {
                        ec.OverrideExternal = true;
                        Thread.Sleep(100);
                        OverrideExt = ec.OverrideExternal;
                        if (OverrideExt)
                            break;
                    }
                    changed = true;
                    LogLine("External power - DISABLE");
                }
                ExternalPowerWobble = DateTime.Now;
            }
            // Keeps battery 1 from discharging; the phases pass this while the load is to come
            // from battery 2 alone.
            if (dontDischargeBattery1 && !OverrideB1)
            {
                for (int i = 0; i < 50; i++)
                {
                    ec.OverrideBattery1 = true;
                    Thread.Sleep(100);
                    OverrideB1 = ec.OverrideBattery1;
                    if (OverrideB1)
                        break;
                }
                changed = true;
                LogLine("Battery 1 - DISABLE");
            }
            // Relies on TestTemperatureB1 being current, and GatherPowerInfo refreshes it only
            // while battery 1 is not overridden.
            if (dontChargeBattery1 && TestTemperatureB1 > BATT_TEMP_MAX)
            {
                for (int i = 0; i < 50; i++)
                {
                    ec.TestTemperatureBattery1 = BATT_TEMP_COLD;
                    Thread.Sleep(100);
                    TestTemperatureB1 = ec.TestTemperatureBattery1;
                    if (BATT_TEMP_COLD == TestTemperatureB1)
                        break;
                }
                changed = true;
                LogLine("Battery 1 - DISABLE CHARGE");
            }
            if (dontDischargeBattery2 && !OverrideB2)
            {
                for (int i = 0; i < 50; i++)
                {
                    ec.OverrideBattery2 = true;
                    Thread.Sleep(100);
                    OverrideB2 = ec.OverrideBattery2;
                    if (OverrideB2)
                        break;
                }
                changed = true;
                LogLine("Battery 2 - DISABLE");
            }
            if (dontChargeBattery2 && TestTemperatureB2 > BATT_TEMP_MAX)
            {
                for (int i = 0; i < 50; i++)
                {
                    ec.TestTemperatureBattery2 = BATT_TEMP_COLD;
                    Thread.Sleep(100);
                    TestTemperatureB2 = ec.TestTemperatureBattery2;
                    if (BATT_TEMP_COLD == TestTemperatureB2)
                        break;
                }
                changed = true;
                LogLine("Battery 2 - DISABLE CHARGE");
            }

            // The watchdog is fed on every call, including calls that change nothing, so each pass
            // of the algorithm feeds it while the driver is open.
            if (useWatchdog)
            {
                ec.FeedWatchDog = true;
            }

            return changed;
        }

        /// <summary>
        /// Runs one step of the phase machine on the values from the last GatherPowerInfo. Each
        /// phase first applies its own override pattern; if that wrote anything, the step returns
        /// true and leaves the exit checks for the next pass. Otherwise the exit checks run in a
        /// fixed order and the first match wins. The step returns true on a move to NORMAL, but not
        /// when DISCHARGE_BATTERY_1_BROAD moves to the FINE phase.
        /// </summary>
        bool BatteryPrepAlgorithm()
        {
            bool retStatus = false;
            switch (prepper)
            {
                case PREP_PHASE.NORMAL:
                    // Every path back through NORMAL stops the burn threads here; a new discharge
                    // phase starts new ones.
                    burnThreadWanted = false;
                    if (!ActiveOverrides(false, false, false, false, false))
                    {
                        // A phase is chosen only with external power present and the door closed.
                        // Otherwise the state stays NORMAL and the step returns false.
                        if (PresentExt && DoorClosed)
                        {
                            if (PresentB1 && PresentB2)
                            {
                                // Charging is checked before discharging, and the broad discharge
                                // of battery 2 before that of battery 1. For example, with 40%
                                // targets, B1 = 300 and B2 = 500 picks CHARGE_BATTERY_1; B2 is
                                // drained only after B1 passes 400.
                                if (PresentB1 && ChargeLevelB1 < idealPercentageMinBattery1 && PresentB2 && ChargeLevelB2 < idealPercentageMinBattery2)
                                {
                                    prepper = PREP_PHASE.CHARGE_BOTH;
                                    LogLine("Begin CHARGE_BOTH phase");
                                }
                                else if (PresentB1 && ChargeLevelB1 < idealPercentageMinBattery1)
                                {
                                    prepper = PREP_PHASE.CHARGE_BATTERY_1;
                                    LogLine("Begin CHARGE_BATTERY_1 phase");
                                }
                                else if (PresentB2 && ChargeLevelB2 < idealPercentageMinBattery2)
                                {
                                    prepper = PREP_PHASE.CHARGE_BATTERY_2;
                                    LogLine("Begin CHARGE_BATTERY_2 phase");
                                }
                                else if (PresentB2 && ChargeLevelB2 > targetPercentageMaxBattery2)
                                {
                                    prepper = PREP_PHASE.DISCHARGE_BATTERY_2_BROAD;
                                    LaunchBurnThreads();
                                    LogLine("Begin DISCHARGE_BATTERY_2_BROAD phase");
                                }
                                else if (PresentB1 && ChargeLevelB1 > targetPercentageMaxBattery1)
                                {
                                    prepper = PREP_PHASE.DISCHARGE_BATTERY_1_BROAD;
                                    LaunchBurnThreads();
                                    LogLine("Begin DISCHARGE_BATTERY_1_BROAD phase");
                                }
                                else if (PresentB1 && ChargeLevelB1 > idealPercentageMaxBattery1)
                                {
                                    prepper = PREP_PHASE.DISCHARGE_BATTERY_1_FINE;
                                    LaunchBurnThreads();
                                    LogLine("Begin DISCHARGE_BATTERY_1_FINE phase");
                                }
                                else if (PresentB2 && ChargeLevelB2 > idealPercentageMaxBattery2)
                                {
                                    prepper = PREP_PHASE.DISCHARGE_BATTERY_2_FINE;
                                    LaunchBurnThreads();
                                    LogLine("Begin DISCHARGE_BATTERY_2_FINE phase");
                                }
                                else
                                {
                                    prepper = PREP_PHASE.IDEAL;
                                    LogLine("Begin IDEAL phase");
                                }
                            }
                            else if (PresentB1 || PresentB2)
                            {
                                // With one battery only the ideal band matters. Each test is
                                // paired with its presence flag, so the stale cached level of the
                                // missing battery is ignored.
                                if ((PresentB1 && ChargeLevelB1 < idealPercentageMinBattery1) || (PresentB2 && ChargeLevelB2 < idealPercentageMinBattery2))
                                {
                                    prepper = PREP_PHASE.SOLO_CHARGE;
                                    LogLine("Begin SOLO_CHARGE phase");
                                }
                                else if ((PresentB1 && ChargeLevelB1 > idealPercentageMaxBattery1) || (PresentB2 && ChargeLevelB2 > idealPercentageMaxBattery2))
                                {
                                    prepper = PREP_PHASE.SOLO_DISCHARGE;
                                    LaunchBurnThreads();
                                    LogLine("Begin SOLO_DISCHARGE phase");
                                }
                                else if (PresentB1)
                                {
                                    prepper = PREP_PHASE.SOLO_IDEAL_BATTERY_1;
                                    LogLine("Begin SOLO_IDEAL_BATTERY_1 phase");
                                }
                                else
                                {
                                    prepper = PREP_PHASE.SOLO_IDEAL_BATTERY_2;
                                    LogLine("Begin SOLO_IDEAL_BATTERY_2 phase");
                                }
                            }
                            // Returns true only when a phase was actually entered, so the poller
                            // checks again on the next loop.
                            if (PREP_PHASE.NORMAL != prepper)
                                retStatus = true;
                        }
                    }
                    else
                    {
                        retStatus = true;
                    }
                    break;

                // Ends as soon as either battery passes its ideal minimum. NORMAL then decides
                // whether the other battery still needs its own charge phase.
                case PREP_PHASE.CHARGE_BOTH:
                    if (!ActiveOverrides(false, false, false, false, false))
                    {
                        if (!DoorClosed)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End CHARGE_BOTH phase (Battery door opened)");
                        }
                        else if (!PresentB1 && !PresentB2)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End CHARGE_BOTH phase (No batteries)");
                        }
                        else if (PresentB1 && ChargeLevelB1 > idealPercentageMinBattery1)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End CHARGE_BOTH phase (Battery 1 charged enough)");
                        }
                        else if (PresentB2 && ChargeLevelB2 > idealPercentageMinBattery2)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End CHARGE_BOTH phase (Battery 2 charged enough)");
                        }
                        else if (!PresentExt)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End CHARGE_BOTH phase (External power removed)");
                        }
                        if (PREP_PHASE.NORMAL == prepper)
                            retStatus = true;
                    }
                    else
                    {
                        retStatus = true;
                    }
                    break;

                // Battery 2 is blocked from charging so that the charge goes to battery 1. Entry
                // needs a level below idealMin and exit needs one above it, so a level equal to
                // idealMin stays in this phase.
                case PREP_PHASE.CHARGE_BATTERY_1:
                    if (!ActiveOverrides(false, false, false, false, true))
                    {
                        if (!DoorClosed)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End CHARGE_BATTERY_1 phase (Battery door opened)");
                        }
                        else if (!PresentB1)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End CHARGE_BATTERY_1 phase (Battery 1 removed)");
                        }
                        else if (ChargeLevelB1 > idealPercentageMinBattery1)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End CHARGE_BATTERY_1 phase (Battery 1 charged enough)");
                        }
                        else if (!PresentExt)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End CHARGE_BATTERY_1 phase (External power removed)");
                        }
                        if (PREP_PHASE.NORMAL == prepper)
                            retStatus = true;
                    }
                    else
                    {
                        retStatus = true;
                    }
                    break;

                // Mirror of CHARGE_BATTERY_1: battery 1 is blocked from charging while battery 2
                // charges.
                case PREP_PHASE.CHARGE_BATTERY_2:
                    if (!ActiveOverrides(false, false, true, false, false))
                    {
                        if (!DoorClosed)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End CHARGE_BATTERY_2 phase (Battery door opened)");
                        }
                        else if (!PresentB2)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End CHARGE_BATTERY_2 phase (Battery 2 removed)");
                        }
                        else if (ChargeLevelB2 > idealPercentageMinBattery2)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End CHARGE_BATTERY_2 phase (Battery 2 charged enough)");
                        }
                        else if (!PresentExt)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End CHARGE_BATTERY_2 phase (External power removed)");
                        }
                        if (PREP_PHASE.NORMAL == prepper)
                            retStatus = true;
                    }
                    else
                    {
                        retStatus = true;
                    }
                    break;

                // External power is hidden and battery 2 is kept from discharging, so the load,
                // raised by the burn threads, comes from battery 1. Below the target maximum it
                // moves straight to the fine phase without passing through NORMAL, so the burn
                // threads keep running.
                case PREP_PHASE.DISCHARGE_BATTERY_1_BROAD:
                    if (!ActiveOverrides(true, false, false, true, false))
                    {
                        if (!DoorClosed)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End DISCHARGE_BATTERY_1_BROAD phase (Battery door opened)");
                        }
                        else if (!PresentB1)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End DISCHARGE_BATTERY_1_BROAD phase (Battery 1 removed)");
                        }
                        else if (ChargeLevelB1 < targetPercentageMaxBattery1)
                        {
                            prepper = PREP_PHASE.DISCHARGE_BATTERY_1_FINE;
                            LogLine("End DISCHARGE_BATTERY_1_BROAD phase (Battery 1 discharged enough)");
                        }
                        if (PREP_PHASE.NORMAL == prepper)
                            retStatus = true;
                    }
                    else
                    {
                        retStatus = true;
                    }
                    break;

                // This broad phase returns to NORMAL instead, which stops the burn threads. NORMAL
                // may then start a fine phase if a battery is still above its ideal maximum.
                case PREP_PHASE.DISCHARGE_BATTERY_2_BROAD:
                    if (!ActiveOverrides(true, true, false, false, false))
                    {
                        if (!DoorClosed)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End DISCHARGE_BATTERY_2_BROAD phase (Battery door opened)");
                        }
                        else if (!PresentB2)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End DISCHARGE_BATTERY_2_BROAD phase (Battery 2 removed)");
                        }
                        else if (ChargeLevelB2 < targetPercentageMaxBattery2)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End DISCHARGE_BATTERY_2_BROAD phase (Battery 2 discharged enough)");
                        }
                        if (PREP_PHASE.NORMAL == prepper)
                            retStatus = true;
                    }
                    else
                    {
                        retStatus = true;
                    }
                    break;

                // Ends just under the ideal maximum; for example, with a 40% target, 407 ends it
                // and 408 does not.
                case PREP_PHASE.DISCHARGE_BATTERY_1_FINE:
                    if (!ActiveOverrides(true, false, false, true, false))
                    {
                        if (!DoorClosed)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End DISCHARGE_BATTERY_1_FINE phase (Battery door opened)");
                        }
                        else if (!PresentB1)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End DISCHARGE_BATTERY_1_FINE phase (Battery 1 removed)");
                        }
                        else if (ChargeLevelB1 < idealPercentageMaxBattery1)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End DISCHARGE_BATTERY_1_FINE phase (Battery 1 discharged enough)");
                        }
                        if (PREP_PHASE.NORMAL == prepper)
                            retStatus = true;
                    }
                    else
                    {
                        retStatus = true;
                    }
                    break;

                case PREP_PHASE.DISCHARGE_BATTERY_2_FINE:
                    if (!ActiveOverrides(true, true, false, false, false))
                    {
                        if (!DoorClosed)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End DISCHARGE_BATTERY_2_FINE phase (Battery door opened)");
                        }
                        else if (!PresentB2)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End DISCHARGE_BATTERY_2_FINE phase (Battery 2 removed)");
                        }
                        else if (ChargeLevelB2 < idealPercentageMaxBattery2)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End DISCHARGE_BATTERY_2_FINE phase (Battery 2 discharged enough)");
                        }
                        if (PREP_PHASE.NORMAL == prepper)
                            retStatus = true;
                    }
                    else
                    {
                        retStatus = true;
                    }
                    break;

                // Holds the level with external power on and both batteries blocked from charging.
                // Any drift out of the ideal band, or loss of power or batteries, returns to
                // NORMAL so that it can be corrected.
                case PREP_PHASE.IDEAL:
                    if (!ActiveOverrides(false, false, true, false, true))
                    {
                        if (!DoorClosed)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End IDEAL phase (Battery door opened)");
                        }
                        else if (!PresentExt)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End IDEAL phase (External power removed)");
                        }
                        else if (!PresentB1 && !PresentB2)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End IDEAL phase (Both batteries removed)");
                        }
                        else if (PresentB1 && ChargeLevelB1 < idealPercentageMinBattery1)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End IDEAL phase (Battery 1 rested down too far)");
                        }
                        else if (PresentB2 && ChargeLevelB2 < idealPercentageMinBattery2)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End IDEAL phase (Battery 2 rested down too far)");
                        }
                        else if (PresentB1 && ChargeLevelB1 > idealPercentageMaxBattery1)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End IDEAL phase (Battery 1 rested up too far)");
                        }
                        else if (PresentB2 && ChargeLevelB2 > idealPercentageMaxBattery2)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End IDEAL phase (Battery 2 rested up too far)");
                        }
                        if (PREP_PHASE.NORMAL == prepper)
                            retStatus = true;
                    }
                    else
                    {
                        retStatus = true;
                    }
                    break;

                // Charging is allowed for both, so whichever battery is present charges; the phase
                // ends once it passes its ideal minimum.
                case PREP_PHASE.SOLO_CHARGE:
                    if (!ActiveOverrides(false, false, false, false, false))
                    {
                        if (!DoorClosed)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_CHARGE phase (Battery door opened)");
                        }
                        else if (!PresentB1 && !PresentB2)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_CHARGE phase (No batteries)");
                        }
                        else if ((PresentB1 && ChargeLevelB1 > idealPercentageMinBattery1) || (PresentB2 && ChargeLevelB2 > idealPercentageMinBattery2))
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_CHARGE phase (Battery charged enough)");
                        }
                        else if (!PresentExt)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_CHARGE phase (External power removed)");
                        }
                        if (PREP_PHASE.NORMAL == prepper)
                            retStatus = true;
                    }
                    else
                    {
                        retStatus = true;
                    }
                    break;

                // Only external power is hidden; with a single battery present there is nothing to
                // block from discharging.
                case PREP_PHASE.SOLO_DISCHARGE:
                    if (!ActiveOverrides(true, false, false, false, false))
                    {
                        if (!DoorClosed)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_DISCHARGE phase (Battery door opened)");
                        }
                        else if (!PresentB1 && !PresentB2)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_DISCHARGE phase (Battery removed)");
                        }
                        else if ((PresentB1 && ChargeLevelB1 < idealPercentageMaxBattery1) || (PresentB2 && ChargeLevelB2 < idealPercentageMaxBattery2))
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_DISCHARGE phase (Battery discharged enough)");
                        }
                        if (PREP_PHASE.NORMAL == prepper)
                            retStatus = true;
                    }
                    else
                    {
                        retStatus = true;
                    }
                    break;

                // Charging is blocked only for battery 1, and the phase ends if its level leaves
                // the ideal band in either direction.
                case PREP_PHASE.SOLO_IDEAL_BATTERY_1:
                    if (!ActiveOverrides(false, false, true, false, false))
                    {
                        if (!DoorClosed)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_IDEAL_BATTERY_1 phase (Battery door opened)");
                        }
                        else if (!PresentExt)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_IDEAL_BATTERY_1 phase (External power removed)");
                        }
                        else if (!PresentB1)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_IDEAL_BATTERY_1 phase (Battery removed)");
                        }
                        else if (ChargeLevelB1 < idealPercentageMinBattery1)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_IDEAL_BATTERY_1 phase (Battery rested down too far)");
                        }
                        else if (ChargeLevelB1 > idealPercentageMaxBattery1)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_IDEAL_BATTERY_1 phase (Battery rested up too far)");
                        }
                        if (PREP_PHASE.NORMAL == prepper)
                            retStatus = true;
                    }
                    else
                    {
                        retStatus = true;
                    }
                    break;

                // Mirror of SOLO_IDEAL_BATTERY_1 for battery 2.
                case PREP_PHASE.SOLO_IDEAL_BATTERY_2:
                    if (!ActiveOverrides(false, false, false, false, true))
                    {
                        if (!DoorClosed)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_IDEAL_BATTERY_2 phase (Battery door opened)");
                        }
                        else if (!PresentExt)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_IDEAL_BATTERY_2 phase (External power removed)");
                        }
                        else if (!PresentB2)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_IDEAL_BATTERY_2 phase (Battery removed)");
                        }
                        else if (ChargeLevelB2 < idealPercentageMinBattery2)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_IDEAL_BATTERY_2 phase (Battery rested down too far)");
                        }
                        else if (ChargeLevelB2 > idealPercentageMaxBattery2)
                        {
                            prepper = PREP_PHASE.NORMAL;
                            LogLine("End SOLO_IDEAL_BATTERY_2 phase (Battery rested up too far)");
                        }
                        if (PREP_PHASE.NORMAL == prepper)
                            retStatus = true;
                    }
                    else
                    {
                        retStatus = true;
                    }
                    break;
            }
            return retStatus;
        }

        /// <summary>
        /// Main loop: wait on eventNewRequest, then either run the preparation machine, wind down
        /// after preparation is switched off, or take a short presence reading with the driver
        /// closed. It keeps looping after prepBatteryThreadWanted is cleared for as long as ec
        /// stays open.
        /// </summary>
        void PrepBatteryThread()
        {
            int testCounter = 0;
            int testLimit = 0;
            // Wait length in ms. It starts at 500 and grows by 100 each loop up to a cap of 2000.
            // A signal, an open door, a discharge phase or the wind-down branch sets it back to
            // 500.
            int newRequestTimeout = 500;

            prepBatteryThreadWanted = true;
            prepBatteryThreadRunning = true;

            while (prepBatteryThreadWanted || ec.isOpen)
            {
                // For example, a signal sets it to 500 and the next line makes it 600; three
                // timeouts in a row then give 700, 800 and 900.
                if (eventNewRequest.WaitOne(newRequestTimeout))
                {
                    newRequestTimeout = 500;
                }
                //  increment if we timed out
                newRequestTimeout += 100;
                if (newRequestTimeout > 2000) newRequestTimeout = 2000;
                // testCounter counts loops since the last pass of the algorithm, and testLimit is
                // how many loops to wait. testLimit grows 1, 2, … up to 8 after each pass, and a
                // pass that reports a change resets it so the checks run every loop again.
                testCounter++;

                if (PrepareBatteries)
                {
                    if (!ec.isOpen)
                    {
                        // On a fresh open, every override is cleared and charging is allowed
                        // before any phase is chosen, followed by a 1 s settle.
                        if (ec.OpenDriver())
                        {
                            ErrorText = "";
                            //  Clear any uncertainties as we're starting fresh
                            ec.OverrideExternal = false;
                            ec.OverrideBattery1 = false;
                            ec.OverrideBattery2 = false;
                            ec.TestTemperatureBattery1 = BATT_TEMP_MAX + 1;
                            ec.TestTemperatureBattery2 = BATT_TEMP_MAX + 1;
                            Thread.Sleep(1000);
                            // Win32 execution-state request that keeps the display on and the
                            // system awake while preparation runs; the wind-down branch clears it
                            // with ES_CONTINUOUS alone.
                            Native.SetThreadExecutionState(Native.EXECUTION_STATE.ES_CONTINUOUS | Native.EXECUTION_STATE.ES_DISPLAY_REQUIRED);
                        }
                        else
                        {
                            // On failure the error text is shown and ec stays closed, so the next
                            // loop tries to open the driver again.
                            ErrorText = Translations.Translate(Translations.StringError);
                        }
                        EnableLogging(true);
                        LogLine("Begin polling data");
                    }
                    if (ec.isOpen)
                    {
                        DoorClosed = ec.DoorClosed;
                        // An open door drops any phase at once, restores the driver and keeps
                        // polling fast until the door closes.
                        if (!DoorClosed)
                        {
                            testLimit = 0;
                            newRequestTimeout = 500;
                            if (PREP_PHASE.NORMAL != prepper)
                            {
                                ActiveOverrides(false, false, false, false, false);
                                prepper = PREP_PHASE.NORMAL;
                            }
                        }
                        else if (PREP_PHASE.DISCHARGE_BATTERY_1_BROAD == prepper ||
                            PREP_PHASE.DISCHARGE_BATTERY_1_FINE == prepper ||
                            PREP_PHASE.DISCHARGE_BATTERY_2_BROAD == prepper ||
                            PREP_PHASE.DISCHARGE_BATTERY_2_FINE == prepper ||
                            PREP_PHASE.SOLO_DISCHARGE == prepper)
                            {
                                // During any discharge phase the wait is held at 500 ms, while
                                // testLimit still spaces out the passes of the algorithm.
                                newRequestTimeout = 500;
                            }
                        if (testCounter >= testLimit)
                        {
                            // The reading is taken just before the algorithm so that the step
                            // works on fresh values.
                            GatherPowerInfo();
                            if (BatteryPrepAlgorithm())
                            {
                                //  if the battery prep algorithm found a change to the state then stay short timeouts for a while
                                testLimit = 0;
                            }
                            testCounter = 0;
                            testLimit++;
                            if (testLimit > 8)
                            {
                                testLimit = 8;
                            }
                        }
                    }
                }
                //  if we're not still open, or the prepbattery wasn't set
                else if (ec.isOpen)
                {
                    // Preparation is off but the driver is still open: take a reading, then undo
                    // the work over one or more loops before closing.
                    GatherPowerInfo();
                    if(useWatchdog)
                    {
                        LogLine("Return to normal operation");
                        // Overrides are released first. NORMAL is set only when ActiveOverrides
                        // reports nothing left to change, and the driver is closed on a later
                        // loop.
                        if (PREP_PHASE.NORMAL != prepper)
                        {
                            if (!ActiveOverrides(false, false, false, false, false))
                            {
                                prepper = PREP_PHASE.NORMAL;
                            }
                        }
                        else
                        {
                            // Feeding of the watchdog stops only after the overrides are undone,
                            // and then the driver is closed. With ec closed and
                            // prepBatteryThreadWanted false, the loop ends.
                            Thread.Sleep(500);
                            ec.FeedWatchDog = false;
                            ec.CloseDriver();
                            LogLine("End polling data");
                            Native.SetThreadExecutionState(Native.EXECUTION_STATE.ES_CONTINUOUS);
                        }
                    }
                    else
                    {
                        // Manufacturing mode: both batteries are left blocked from charging in
                        // IDEAL, and the driver is closed with those overrides still set.
                        LogLine("Set to not charge batteries indefinitely");
                        if (PREP_PHASE.IDEAL != prepper)
                        {
                            if (!ActiveOverrides(false, false, true, false, true))
                            {
                                prepper = PREP_PHASE.IDEAL;
                            }
                        }
                        else
                        {
                            ec.CloseDriver();
                            LogLine("End polling data");
                            Native.SetThreadExecutionState(Native.EXECUTION_STATE.ES_CONTINUOUS);
                        }
                    }
                    // Wind-down steps follow each other every 600 ms or so instead of at the
                    // longer timeout.
                    newRequestTimeout = 500;
                }
                else
                {
                    // Preparation is off and the driver is closed: it is opened just long enough
                    // to read presence, so the view model stays current without holding the
                    // driver.
                    if (ec.OpenDriver())
                    {
                        GatherMinimalPowerInfo();
                        ec.CloseDriver();
                    }
                    burnThreadWanted = false;
                }
            }

            prepBatteryThreadRunning = false;
        }

        /// <summary>
        /// Stops the poller through Closing, then asks the hardware to shut down up to 10 times,
        /// 500 ms apart. Each try reads the request back after 200 ms, and only a read-back of true
        /// counts as success.
        /// </summary>
        internal void Shutdown()
        {
            bool success = false;
            LogLine("Shutting down!!!");
            Closing();
            Thread.Sleep(500);
            for(int i = 0; i < 10; i++)
            {
                if (ec.OpenDriver())
                {
                    ec.ShutdownRequest = true;
                    Thread.Sleep(200);
                    success = ec.ShutdownRequest;
                    ec.CloseDriver();
                    if (success)
                    {
                        LogLine("Successful request for battery shutdown");
                        break;
                    }
                }
                Thread.Sleep(500);
            }
            //  Only command Windows to shutdown if we successfully shutdown the ECDriver hardware
            if(success)
            {
                // appShuttingDown is cleared so the wait below can tell when Closing runs again.
                // shutdown.exe runs with -s to shut down, -f to force applications closed and -t 0
                // for no delay. It is launched up to three times, each followed by up to 15 s of
                // waiting.
                appShuttingDown = false;
                for (int i = 0; i < 3; i++)
                {
                    LogLine("Command Windows to shutdown");
                    Process ShutDownProc = new Process();
                    ShutDownProc.StartInfo.CreateNoWindow = true;
                    ShutDownProc.StartInfo.UseShellExecute = false;
                    ShutDownProc.StartInfo.RedirectStandardOutput = true;
                    ShutDownProc.StartInfo.RedirectStandardError = true;
                    ShutDownProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    ShutDownProc.StartInfo.FileName = "shutdown.exe";
                    ShutDownProc.StartInfo.Arguments = "-s -f -t 0";
                    ShutDownProc.Start();
                    for (int j = 0; j < 150; j++)
                    {
                        Thread.Sleep(100);
                        if (appShuttingDown) break;
                    }
                }
            }
        }

        /// <summary>
        /// Starts 14 background threads, seven of each kind, all looping while burnThreadWanted is
        /// true. Each call adds a new set; every thread stops only after burnThreadWanted goes
        /// false.
        /// </summary>
        void LaunchBurnThreads()
        {
            burnThreadWanted = true;
            for (int i = 0; i < 7; i++)
            {
                Thread burnThread = new Thread(BurnThreadA) { IsBackground = true };
                burnThread.Start();
                burnThread = new Thread(BurnThreadB) { IsBackground = true };
                burnThread.Start();
            }
        }

        /// <summary>
        /// Creates processor and memory load. Each thread allocates 8,388,608 ulongs, 64 MiB, so 14
        /// threads ask for about 896 MiB. It fills the array with the pass number, reads it back
        /// and yields in between. The flag is checked only between full sweeps, so a thread stops
        /// up to one write-and-verify sweep after burnThreadWanted is cleared.
        /// </summary>
        void BurnThreadA()
        {
            // Counted before the try block so that Closing sees the thread even while it
            // allocates. The decrement after the catch runs both on a normal exit and after any
            // exception, such as a failed allocation.
            Interlocked.Increment(ref burnThreadRunning);
            try
            {
                ulong pass = 0;
                ulong[] array = new ulong[8388608];
                // Below-normal priority lets the polling thread and the UI keep getting processor
                // time while the load runs.
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                while (burnThreadWanted)
                {
                    for (ulong i = 0; i < (ulong)array.LongLength; i++)
                        array[i] = pass;
                    // Sleep(0) gives up the rest of the time slice to other ready threads of equal
                    // priority between sweeps.
                    Thread.Sleep(0);
                    for (ulong i = 0; i < (ulong)array.LongLength; i++)
                        if (pass != array[i]) array[0]++;
                    Thread.Sleep(0);
                    pass++;
                }
            }
            catch { }
            Interlocked.Decrement(ref burnThreadRunning);
        }

        /// <summary>
        /// Same load as BurnThreadA, but writes i + pass, so each element differs and the whole
        /// pattern shifts by one every pass.
        /// </summary>
        void BurnThreadB()
        {
            Interlocked.Increment(ref burnThreadRunning);
            try
            {
                ulong pass = 0;
                ulong[] array = new ulong[8388608];
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                while (burnThreadWanted)
                {
                    for (ulong i = 0; i < (ulong)array.LongLength; i++)
                        array[i] = i + pass;
                    Thread.Sleep(0);
                    for (ulong i = 0; i < (ulong)array.LongLength; i++)
                        if ((i + pass) != array[i]) array[0]++;
                    Thread.Sleep(0);
                    pass++;
                }
            }
            catch { }
            Interlocked.Decrement(ref burnThreadRunning);
        }

        /// <summary>
        /// The setter notifies the view model every time, even when the text has not changed; the
        /// poller sets it from its own thread.
        /// </summary>
        internal string ErrorText
        {
            get
            {
                return _errorText;
            }
            set
            {
                _errorText = value;
                _miscvm.UpdateErrorText();
            }
        }

        void EnableLogging(bool enable)
        {
        }

        void LogLine(string message)
        {
        }

    }
}
