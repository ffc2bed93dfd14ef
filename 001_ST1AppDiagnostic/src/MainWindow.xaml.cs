/*
 * Polls an embedded controller every five seconds on a timer thread and turns its battery,
 * charger, fan, temperature and moisture readings into warnings: toast notifications for milder
 * conditions and separate WarningWindow popups for charger and extreme-temperature conditions.
 * Heartbeat_Tick copies every reading into fields, then runs the six Update methods in turn, but
 * only when the controller reports ready and the machine is not suspended. Each Update method
 * keeps its own flag and debounce counter, so a condition must persist for several ticks to raise
 * or clear a warning. Power suspend and resume stop and restart the timer, and device removal
 * messages caught through a window hook make the controller disconnect. Mute flags read from the
 * current user's registry suppress some warnings, and window work goes through Dispatcher.Invoke
 * because the timer raises its event off the UI thread.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Timers;
using Microsoft.Toolkit.Uwp.Notifications;


namespace ST1AppDiagnostic
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each of these four popups is created lazily on the UI thread, reused while still visible
        /// and replaced by a new WarningWindow once closed, because a closed WPF window cannot be
        /// shown again; the Update methods also close them when their condition clears.
        /// </summary>
        private WarningWindow RudeTemperatureWindow = null;
        private WarningWindow RudeTemperatureChargerWindow = null;
        private WarningWindow RudeChargerWindow = null;
        private WarningWindow RudeUsbcChargerWindow = null;

        /// <summary>
        /// Source of the title and message texts; toasts receive them passed through Write, while
        /// popups receive the strings directly.
        /// </summary>
        Message Mess = new Message();

        /// <summary>
        /// Sent as the conversationId argument of each toast so the activation handler can tell
        /// them apart; only the capacity id is acted on when a toast is tapped.
        /// </summary>
        private const int TOAST_ID_TEMPERATURE = 1111;
        private const int TOAST_ID_CAPACITY = 2222;
        private const int TOAST_ID_MOISTURE = 3333;
        private const int TOAST_ID_FAN = 4444;

        /// <summary>
        /// A tag and group pair identifies a shown toast in the notification history, and a toast
        /// with the same pair replaces the earlier one; the capacity toasts share one tag but use a
        /// group per battery so each battery's toast can be removed alone.
        /// </summary>
        private const string TOAST_TAG_TEMPERATURE_HOT = "Hot";
        private const string TOAST_TAG_TEMPERATURE_COLD = "Cold";
        private const string TOAST_TAG_CAPACITY = "Capacity";
        private const string TOAST_TAG_MOISTURE = "Moisture";
        private const string TOAST_TAG_FAN = "Fan";

        /// <summary>
        /// Hot and cold temperature toasts share one group but differ by tag, while the fan stuck
        /// and fan struggling toasts share both tag and group.
        /// </summary>
        private const string TOAST_GROUP_TEMPERATURE = "Temperature";
        private const string TOAST_GROUP_CAPACITY_1 = "Capacity1";
        private const string TOAST_GROUP_CAPACITY_2 = "Capacity2";
        private const string TOAST_GROUP_MOISTURE = "Moist";
        private const string TOAST_GROUP_FAN = "Fan";


        /// <summary>
        /// The timer starts before the mute flags are read from the registry; its first tick
        /// arrives HEARTBEAT_INTERVAL later.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // The controller is created before the timer starts because every tick reads from it.
            this.ec = new EmbeddedController();

            // AutoReset keeps the timer firing every HEARTBEAT_INTERVAL; System.Timers.Timer
            // raises Elapsed on a thread-pool thread, which is why the Update methods reach
            // windows through Dispatcher.Invoke.
            this.Heartbeat = new System.Timers.Timer(HEARTBEAT_INTERVAL);
            this.Heartbeat.AutoReset = true;
            this.Heartbeat.Elapsed += new ElapsedEventHandler(this.Heartbeat_Tick);
            this.Heartbeat.Start();

            // Clears this app's toasts still in the notification center, so no stale warning stays
            // visible while every state flag starts out false.
            ToastNotificationManagerCompat.History.Clear();

            // Register for power change notification
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerChange;

            // Register action for toast tap
            ToastNotificationManagerCompat.OnActivated += toastArgs =>
            {
                string commandData;
                ToastArguments.Parse(toastArgs.Argument).TryGetValue("conversationId", out commandData);

                // Only a tapped capacity toast does anything; UseShellExecute must be true for the
                // address to be handed to the system's default handler.
                if(commandData.Equals(TOAST_ID_CAPACITY.ToString()))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/batteryMesaPro") { UseShellExecute = true });
                }
            };


            // Load user mute settings
            try
            {
                // Mute settings live under a current-user key; a missing key leaves all three
                // flags at their false defaults, and each flag changes only if its value is
                // present.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Juniper Systems\Diagnostic"))
                {
                    if (key != null)
                    {
                        object rudeChargerValue = key.GetValue("DisableRudeChargerMessage");
                        object rudeTemperatureValue = key.GetValue("DisableRudeTemperatureMessage");
                        object notificationValue = key.GetValue("DisablePoliteNotification");

                        // Convert.ToBoolean accepts numeric values, where nonzero is true, and the
                        // strings true or false; any other string throws and lands in the catch.
                        if (rudeChargerValue != null) { this.DisableRudeChargerMessage = Convert.ToBoolean(rudeChargerValue); }
                        if (rudeTemperatureValue != null) { this.DisableRudeTemperatureMessage = Convert.ToBoolean(rudeTemperatureValue); }
                        if (notificationValue != null) { this.DisableNotification = Convert.ToBoolean(notificationValue); }
                    }
                }
            }
            catch
            {
                // Any failure while reading or converting resets all three mutes, so one bad value
                // also discards valid ones read before it.
                this.DisableRudeChargerMessage = false;
                this.DisableRudeTemperatureMessage = false;
                this.DisableNotification = false;
            }
        }


        /// <summary>
        /// The window handle exists only once the HwndSource is created, so the message hook and
        /// device notification registration happen here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Register for device notifications
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            if (source != null)
            {
                IntPtr handle = source.Handle;
                // The hook lets DeviceNotificationCallback see WM_DEVICECHANGE messages sent to
                // this window.
                source.AddHook(new HwndSourceHook(DeviceNotificationCallback));
                DeviceNotification.RegisterDeviceNotification(handle, false);
            }
        }


        /// <summary>
        /// Raised by SystemEvents on its own thread. Stopping the timer on suspend keeps ticks from
        /// firing while asleep, and Sleeping also blocks evaluation in a tick already running.
        /// Other power modes are ignored.
        /// </summary>
        private void OnPowerChange(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case Microsoft.Win32.PowerModes.Resume:
                    this.Sleeping = false;
                    // After resume, an active charger-required state is marked for recheck, so
                    // UpdateChargerRequired releases it on its next tick unless the battery
                    // conditions already count as ready; the normal path can then raise it again
                    // from fresh readings.
                    if(this.ChargerRequired == true)
                    {
                        this.ChargerRequiredRedo = true;
                    }
                    this.Heartbeat.Start();
                    break;
                case Microsoft.Win32.PowerModes.Suspend:
                    this.Sleeping = true;
                    this.Heartbeat.Stop();
                    break;
            }
        }


        /// <summary>
        /// Restores a minimized or hidden window before activating it; turning Topmost on and then
        /// off lifts the window above others without leaving it pinned on top.
        /// </summary>
        public void BringToForeground()
        {
            if (this.WindowState == WindowState.Minimized || this.Visibility == Visibility.Hidden)
            {
                this.Show();
                this.WindowState = WindowState.Normal;
            }

            this.Activate();
            this.Topmost = true;
            this.Topmost = false;
            this.Focus();
        }


        /// <summary>
        /// Shuts down the whole WPF application rather than only closing this window.
        /// </summary>
        public void KillIt()
        {
            Application.Current.Shutdown();
        }


        /// <summary>
        /// Undoes the registrations made in the constructor and OnSourceInitialized; the
        /// PowerModeChanged handler is removed because SystemEvents is static and would otherwise
        /// keep a reference to this window.
        /// </summary>
        private void MainWindowClosing(object sender, CancelEventArgs e)
        {
            // Unregister for toast callback
            ToastNotificationManagerCompat.Uninstall();

            // Unregister from power change notification
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerChange;

            // Unregister for device notifications
            DeviceNotification.UnregisterDeviceNotification();
        }


        //
        // USB Event
        //
        private IntPtr DeviceNotificationCallback(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            // Any complete removal of a registered device type makes ec disconnect, whichever
            // device left; arrival is ignored.
            if (msg == DeviceNotification.WM_DEVICECHANGE)
            {
                switch (wparam.ToInt32())
                {
                    case DeviceNotification.DBT_DEVICEARRIVAL:
                        // nothing to do
                        break;
                    case DeviceNotification.DBT_DEVICEREMOVECOMPLETE:
                        // forcing a reset
                        ec.Disconnect();
                        break;
                }
            }
            // Returning handled false with a zero result leaves the message to WPF's default
            // processing.
            handled = false;
            return IntPtr.Zero;
        }


        /// <summary>
        /// Runs every five seconds on a thread-pool thread. Readings are copied even while not
        /// ready or sleeping, but warnings are evaluated only when ec reports ready and the machine
        /// is awake.
        /// </summary>
        private void Heartbeat_Tick(object sender, EventArgs e)
        {
            this.PresentCharger = ec.PresentCharger;
            this.PresentBattery1 = ec.PresentBattery1;
            this.PresentBattery2 = ec.PresentBattery2;

            this.FullBattery1 = ec.FullBattery1;
            this.FullBattery2 = ec.FullBattery2;
            this.FullCapacityBattery1 = ec.FullCapacityBattery1;
            this.FullCapacityBattery2 = ec.FullCapacityBattery2;
            this.OkToDischargeBattery1 = ec.OkToDischargeBattery1;
            this.OkToDischargeBattery2 = ec.OkToDischargeBattery2;

            this.TemperatureBattery1 = ec.TemperatureBattery1;
            this.TemperatureBattery2 = ec.TemperatureBattery2;

            this.TemperatureCpu = ec.TemperatureCpu;

            this.FanPwm = ec.FanPwm;
            this.FanRpm = ec.FanRpm;

            this.PresentUsbcCharger = ec.PresentUsbcCharger;
            this.VoltageUsbcCharger = ec.VoltageUsbcCharger;
            this.CurrentUsbcCharger = ec.CurrentUsbcCharger;
            // The product is formed as int, cast to uint, then divided by 1000 to match the scale
            // of USBC_MIN_WATTAGE; for example 20000 times 3000 gives 60000000, stored as 60000.
            this.PowerUsbcCharger = (uint)(this.VoltageUsbcCharger * this.CurrentUsbcCharger) / 1000;

            this.Wet = ec.Wet;

            // Each Update method keeps its own flags and counters and reads only the snapshot
            // fields, so within a tick none depends on another's result.
            if(ec.isReady() && !this.Sleeping)
            {
                UpdateChargerRequired();
                UpdateBatteryTemperature();
                UpdateBatteryCapacity();
                UpdateFanSpeed();
                UpdateUsbcCharger();
                UpdateMoisture();
            }
        }

        //
        //Charger Required
        //
        private readonly EmbeddedController ec;
        /// <summary>
        /// Snapshot of the latest ec readings, rewritten at the start of every tick and read by the
        /// Update methods in the same tick.
        /// </summary>
        private bool PresentCharger = false;
        private bool PresentBattery1 = false;
        private bool FullBattery1 = false;
        private ushort FullCapacityBattery1 = 0;
        private short TemperatureBattery1 = 0;
        private bool OkToDischargeBattery1 = false;
        private bool PresentBattery2 = false;
        private bool FullBattery2 = false;
        private ushort FullCapacityBattery2 = 0;
        private short TemperatureBattery2 = 0;
        private bool OkToDischargeBattery2 = false;
        private ushort FanRpm = 0;
        private ushort FanPwm = 0;
        private short TemperatureCpu = 0;
        private bool PresentUsbcCharger = false;
        private ushort VoltageUsbcCharger = 0;
        private ushort CurrentUsbcCharger = 0;
        private uint PowerUsbcCharger = 0;
        private bool Wet = false;

        private readonly System.Timers.Timer Heartbeat;
        private const int HEARTBEAT_INTERVAL = 5000; // 5 seconds
        /// <summary>
        /// volatile because OnPowerChange writes it on the SystemEvents thread while ticks read it
        /// on a thread-pool thread.
        /// </summary>
        private volatile bool Sleeping = false;

        /// <summary>
        /// Consecutive ticks a condition must hold before a warning is raised; release paths that
        /// double it need four ticks, about 20 seconds at the five-second interval.
        /// </summary>
        private const uint DEBOUNCE_COUNT = 2;

        /// <summary>
        /// ChargerRequired is the latched state, ChargerRequiredRedo marks it for recheck after
        /// resume, and ChargerRequiredCount counts consecutive qualifying ticks in either direction
        /// and is reset on every state change.
        /// </summary>
        private bool ChargerRequired = false;
        private bool ChargerRequiredRedo = false;
        private uint ChargerRequiredCount = 0;

        /// <summary>
        /// Mute flags loaded from the registry. DisableRudeChargerMessage also gates the USB-C
        /// popup and the charger popup raised with extreme temperatures; DisableNotification gates
        /// the temperature, capacity, fan and moisture toasts.
        /// </summary>
        private bool DisableRudeChargerMessage = false;
        private bool DisableRudeTemperatureMessage = false;
        private bool DisableNotification = false;

        /// <summary>
        /// A two-state machine with a popup. In the normal state it enters charger required after
        /// DEBOUNCE_COUNT ticks when no battery is present, or when a charger is connected while a
        /// present battery is not OK to discharge. In the required state it leaves after
        /// DEBOUNCE_COUNT*2 ticks once at least one battery is present and, unless no charger is
        /// present, every present battery is OK to discharge. Leaving shows a charger-optional
        /// popup.
        /// </summary>
        private void UpdateChargerRequired()
        {
            //charger required state active
            if (this.ChargerRequired)
            {
                //check if ready
                if (this.PresentBattery1 || this.PresentBattery2)
                {
                    // The ready test runs once per battery and passes with no charger, with that
                    // battery absent, or with it OK to discharge; for example, a charger with
                    // battery 1 OK and battery 2 absent passes both checks.
                    if (!this.PresentCharger || !this.PresentBattery1 || this.OkToDischargeBattery1)
                    {
                        if (!this.PresentCharger || !this.PresentBattery2 || this.OkToDischargeBattery2)
                        {
                            //We are ready, debounce and change state
                            this.ChargerRequiredCount++;
                            // Release takes four consecutive ready ticks, twice the entry
                            // debounce.
                            if (this.ChargerRequiredCount >= DEBOUNCE_COUNT * 2)
                            {
                                //Release charger required state
                                this.ChargerRequired = false;
                                this.ChargerRequiredRedo = false;
                                this.ChargerRequiredCount = 0;
                                // The old popup is closed and, being no longer visible, replaced
                                // by a new WarningWindow that shows the charger-optional text.
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    if (this.RudeChargerWindow != null)
                                        if (this.RudeChargerWindow.IsVisible)
                                            this.RudeChargerWindow.Close();

                                    if (this.RudeChargerWindow == null)
                                    {
                                        this.RudeChargerWindow = new WarningWindow();
                                    }
                                    else
                                    {
                                        if (this.RudeChargerWindow.IsVisible == false)
                                        {
                                            this.RudeChargerWindow = new WarningWindow();
                                        }
                                    }

                                    if (this.RudeChargerWindow != null)
                                    {
                                        this.RudeChargerWindow.Line1 = Mess.StringChargerOptionalTitle;
                                        this.RudeChargerWindow.Line2 = Mess.StringChargerOptionalMessage;
                                        this.RudeChargerWindow.Show();
                                    }
                                }));
                            }
                            // Returning here skips the recheck path and keeps the count from being
                            // reset while ready ticks accumulate.
                            return;
                        }
                    }
                }

                //Recheck flag
                if (this.ChargerRequiredRedo)
                {
                    //Release charger required state
                    this.ChargerRequired = false;
                    this.ChargerRequiredRedo = false;
                    this.ChargerRequiredCount = 0;
                    // Unlike the debounced release, this path closes the popup without showing the
                    // charger-optional text; if a charger is still required, the normal state
                    // raises it again two ticks later.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (this.RudeChargerWindow != null)
                            if (this.RudeChargerWindow.IsVisible)
                                this.RudeChargerWindow.Close();
                    }));
                }
                else
                {
                    //Hold charger required state
                    this.ChargerRequiredCount = 0;
                }
            }

            //normal state
            else
            {
                //skip evaluation for momement if user has muted it
                if (!this.DisableRudeChargerMessage)
                {
                    //charger required
                    if (!this.PresentBattery1 && !this.PresentBattery2 || (this.PresentCharger && this.PresentBattery1 && !this.OkToDischargeBattery1) ||
                        (this.PresentCharger && this.PresentBattery2 && !this.OkToDischargeBattery2))
                    {
                        // The test above means no battery at all, or a charger with battery 1
                        // present and not OK, or a charger with battery 2 present and not OK,
                        // because && binds tighter than ||; the second consecutive tick meeting it
                        // sets the state.
                        this.ChargerRequiredCount++;
                        if (this.ChargerRequiredCount >= DEBOUNCE_COUNT)
                        {
                            //charger required state
                            this.ChargerRequired = true;
                            this.ChargerRequiredCount = 0;
                            // Reuses the popup while it is still visible, otherwise makes a new
                            // one, then fills in the charger-required text.
                            Dispatcher.Invoke(new Action(() =>
                            {
                                if (this.RudeChargerWindow == null)
                                {
                                    this.RudeChargerWindow = new WarningWindow();
                                }
                                else
                                {
                                    if (this.RudeChargerWindow.IsVisible == false)
                                    {
                                        this.RudeChargerWindow = new WarningWindow();
                                    }
                                }

                                if (this.RudeChargerWindow != null)
                                {
                                    this.RudeChargerWindow.Line1 = Mess.StringChargerRequiredTitle;
                                    this.RudeChargerWindow.Line2 = Mess.StringChargerRequiredMessage;
                                    this.RudeChargerWindow.Show();
                                }
                            }));
                        }
                        // Returning keeps the count; any tick that fails the test, or any tick
                        // while muted, falls through to reset it.
                        return;
                    }
                }
                this.ChargerRequiredCount = 0;
            }
        }

        //
        // Battery temprature
        //
        private const short BATTERY_WAY_TOO_COLD_SET = -280;
        /// <summary>
        /// Temperatures are compared directly against ec's readings. Each condition sets at one
        /// value and clears at a less extreme one, giving hysteresis; for example, too hot sets at
        /// 650 and clears only at 600 or below.
        /// </summary>
        private const short BATTERY_WAY_TOO_COLD_CLEAR = -250;
        private const short BATTERY_TOO_COLD_SET = -200;
        private const short BATTERY_TOO_COLD_CLEAR = -150;
        private const short BATTERY_TOO_HOT_CLEAR = 600;
        private const short BATTERY_TOO_HOT_SET = 650;
        private const short BATTERY_WAY_TOO_HOT_CLEAR = 650;
        private const short BATTERY_WAY_TOO_HOT_SET = 680;

        /// <summary>
        /// Flag and debounce counter pairs for four temperature conditions; each is evaluated on
        /// its own every tick, so way too hot and too hot can be active together.
        /// </summary>
        private bool BatteryTooCold = false;
        private uint BatteryTooColdCount = 0;

        private bool BatteryWayTooCold = false;
        private uint BatteryWayTooColdCount = 0;

        private bool BatteryTooHot = false;
        private uint BatteryTooHotCount = 0;

        private bool BatteryWayTooHot = false;
        private uint BatteryWayTooHotCount = 0;

        /// <summary>
        /// Shared by the way-too-hot and way-too-cold paths as the interval for showing a dismissed
        /// popup again.
        /// </summary>
        private const uint ANNOY_USER_COUNT = 6; //aprox 30 seconds from dismiss or cancel
        private uint AnnoyUserCount = 0;

        /// <summary>
        /// Evaluates four independent conditions in turn. The too-hot and too-cold levels raise a
        /// toast after DEBOUNCE_COUNT ticks and clear at once when both batteries return past the
        /// clear value. The way-too levels raise popups, need DEBOUNCE_COUNT*2 ticks past their
        /// clear value to release, and show a dismissed popup again after ANNOY_USER_COUNT ticks
        /// while the extreme persists. Either battery crossing a set value is enough, but clearing
        /// needs both.
        /// </summary>
        private void UpdateBatteryTemperature()
        {
            //Battery is Too Hot
            if (this.BatteryTooHot)
            {
                // The count stays at zero while latched, so raising the state again needs a fresh
                // run of DEBOUNCE_COUNT ticks; no toast is removed on clearing.
                if (this.TemperatureBattery1 <= BATTERY_TOO_HOT_CLEAR && this.TemperatureBattery2 <= BATTERY_TOO_HOT_CLEAR)
                {
                    this.BatteryTooHot = false;
                }
                this.BatteryTooHotCount = 0;
            }
            else
            {
                // Muting notifications stops new toasts but does not clear a state that is already
                // latched.
                if (!this.DisableNotification && (this.TemperatureBattery1 >= BATTERY_TOO_HOT_SET || this.TemperatureBattery2 >= BATTERY_TOO_HOT_SET))
                {
                    this.BatteryTooHotCount++;
                    if (this.BatteryTooHotCount >= DEBOUNCE_COUNT)
                    {
                        this.BatteryTooHot = true;
                        // Shown directly from the timer thread without Dispatcher; the Hot tag in
                        // the Temperature group keeps it apart from the Cold toast.
                        new ToastContentBuilder()
                            .AddArgument("action", "viewConversation")
                            .AddArgument("conversationId", TOAST_ID_TEMPERATURE)
                            .AddText(Mess.Write(Mess.StringTemperatureTitle))
                            .AddText(Mess.Write(Mess.StringTemperatureMessage))
                            .Show(toast => {
                                toast.Tag = TOAST_TAG_TEMPERATURE_HOT;
                                toast.Group = TOAST_GROUP_TEMPERATURE;
                            });
                    }
                }
                else
                {
                    this.BatteryTooHotCount = 0;
                }
            }



            //Battery is Way Too Hot
            if (this.BatteryWayTooHot)
            {
                // Release needs both batteries at or below 650 for four consecutive ticks; then
                // both extreme-temperature popups are closed.
                if (this.TemperatureBattery1 <= BATTERY_WAY_TOO_HOT_CLEAR && this.TemperatureBattery2 <= BATTERY_WAY_TOO_HOT_CLEAR)
                {
                    this.BatteryWayTooHotCount++;
                    if (this.BatteryWayTooHotCount >= DEBOUNCE_COUNT * 2)
                    {
                        this.BatteryWayTooHot = false;
                        this.BatteryWayTooHotCount = 0;
                        Dispatcher.Invoke(new Action(() =>
                        {

                            if (this.RudeTemperatureWindow != null)
                                if (this.RudeTemperatureWindow.IsVisible)
                                    this.RudeTemperatureWindow.Close();

                            if (this.RudeTemperatureChargerWindow != null)
                                if (this.RudeTemperatureChargerWindow.IsVisible)
                                    this.RudeTemperatureChargerWindow.Close(); 
                        }));
                    }
                }
                else
                {
                    // Any tick still above the clear value restarts the release count and advances
                    // the shared nag counter.
                    this.BatteryWayTooHotCount = 0;

                    AnnoyUserCount++;
                    // On every sixth such tick, if the temperature popup exists and the user has
                    // closed it, the state is dropped with the entry counter primed at 2. The next
                    // tick at 680 or above raises it to 3, reaches DEBOUNCE_COUNT and shows the
                    // popups again, while a tick below 680 resets it. If the popup is still open,
                    // or the field is null, nothing changes.
                    if (AnnoyUserCount >= ANNOY_USER_COUNT)
                    {
                        AnnoyUserCount = 0;
                        if(this.RudeTemperatureWindow != null)
                            if(!this.RudeTemperatureWindow.IsVisible)
                            {
                                this.BatteryWayTooHot = false;
                                this.BatteryWayTooHotCount = 2;
                            }

                    }
                }
            }
            else
            {
                // Entry needs either battery at or above 680 for two ticks; unlike the too-hot
                // toast, this path is not gated by DisableNotification.
                if (this.TemperatureBattery1 >= BATTERY_WAY_TOO_HOT_SET || this.TemperatureBattery2 >= BATTERY_WAY_TOO_HOT_SET)
                {
                    this.BatteryWayTooHotCount++;
                    if (this.BatteryWayTooHotCount >= DEBOUNCE_COUNT)
                    {
                        this.BatteryWayTooHot = true;
                        // The nag counter restarts, so the first check for showing the popup again
                        // comes ANNOY_USER_COUNT ticks after it appears.
                        this.BatteryWayTooHotCount = 0;
                        this.AnnoyUserCount = 0;
                        Dispatcher.Invoke(new Action(() =>
                        {
                            // The temperature popup obeys its own mute. Line2 is empty when a
                            // charger is present; in that case the separate charger popup below,
                            // if not muted, shows the charger-required text.
                            if (this.DisableRudeTemperatureMessage == false)
                            {
                                if (this.RudeTemperatureWindow == null)
                                {
                                    this.RudeTemperatureWindow = new WarningWindow();
                                }
                                else
                                {
                                    if (this.RudeTemperatureWindow.IsVisible == false)
                                    {
                                        this.RudeTemperatureWindow = new WarningWindow();
                                    }
                                }

                                if (this.RudeTemperatureWindow != null)
                                {
                                    this.RudeTemperatureWindow.Line1 = Mess.StringTemperatureExtremeTitle;
                                    if (this.PresentCharger)
                                    {
                                        this.RudeTemperatureWindow.Line2 = "";
                                    }
                                    else
                                    {
                                        this.RudeTemperatureWindow.Line2 = Mess.StringTemperatureExtremeMessage;
                                    }
                                    this.RudeTemperatureWindow.Show();
                                }
                            }


                            // The second popup appears only when a charger is connected and
                            // charger popups are not muted, and it reuses the charger-required
                            // strings.
                            if (this.PresentCharger == true && !this.DisableRudeChargerMessage)
                            {
                                if (this.RudeTemperatureChargerWindow == null)
                                {
                                    this.RudeTemperatureChargerWindow = new WarningWindow();
                                }
                                else
                                {
                                    if (this.RudeTemperatureChargerWindow.IsVisible == false)
                                    {
                                        this.RudeTemperatureChargerWindow = new WarningWindow();
                                    }
                                }

                                if (this.RudeTemperatureChargerWindow != null)
                                {
                                    this.RudeTemperatureChargerWindow.Line1 = Mess.StringChargerRequiredTitle; 
                                    this.RudeTemperatureChargerWindow.Line2 = Mess.StringChargerRequiredMessage;
                                    this.RudeTemperatureChargerWindow.Show();
                                }
                            }

                        }));
                    }
                }
                else
                {
                    // A tick below 680 resets the entry count, including a count primed to 2 by
                    // the nag path.
                    this.BatteryWayTooHotCount = 0;
                }
            }





            //Battery is Too Cold
            if (this.BatteryTooCold)
            {
                // Cold mirrors hot with the comparisons reversed: it sets at -200 or below on
                // either battery and clears when both are at or above -150.
                if (this.TemperatureBattery1 >= BATTERY_TOO_COLD_CLEAR && this.TemperatureBattery2 >= BATTERY_TOO_COLD_CLEAR)
                {
                    this.BatteryTooCold = false;
                }
                this.BatteryTooColdCount = 0;
            }
            else
            {
                if (!this.DisableNotification && (this.TemperatureBattery1 <= BATTERY_TOO_COLD_SET || this.TemperatureBattery2 <= BATTERY_TOO_COLD_SET))
                {
                    this.BatteryTooColdCount++;
                    if (this.BatteryTooColdCount >= DEBOUNCE_COUNT)
                    {
                        this.BatteryTooCold = true;
                        // Same title and message as the hot toast; only the Cold tag differs, so
                        // both can be listed at once.
                        new ToastContentBuilder()
                            .AddArgument("action", "viewConversation")
                            .AddArgument("conversationId", TOAST_ID_TEMPERATURE)
                            .AddText(Mess.Write(Mess.StringTemperatureTitle))
                            .AddText(Mess.Write(Mess.StringTemperatureMessage))
                            .Show(toast => {
                                toast.Tag = TOAST_TAG_TEMPERATURE_COLD;
                                toast.Group = TOAST_GROUP_TEMPERATURE;
                            });
                    }
                }
                else
                {
                    this.BatteryTooColdCount = 0;
                }
            }



            //Battery is Way Too Cold
            if (this.BatteryWayTooCold)
            {
                // Release needs both batteries at or above -250 for four ticks; it closes the same
                // two popups used by way too hot, so a cold release also closes popups that a hot
                // state opened.
                if (this.TemperatureBattery1 >= BATTERY_WAY_TOO_COLD_CLEAR && this.TemperatureBattery2 >= BATTERY_WAY_TOO_COLD_CLEAR)
                {
                    this.BatteryWayTooColdCount++;
                    if (this.BatteryWayTooColdCount >= DEBOUNCE_COUNT * 2)
                    {
                        this.BatteryWayTooCold = false;
                        this.BatteryWayTooColdCount = 0;
                        Dispatcher.Invoke(new Action(() =>
                        {
                            if (this.RudeTemperatureWindow != null)
                                if (this.RudeTemperatureWindow.IsVisible)
                                    this.RudeTemperatureWindow.Close();

                            if (this.RudeTemperatureChargerWindow != null)
                                if (this.RudeTemperatureChargerWindow.IsVisible)
                                    this.RudeTemperatureChargerWindow.Close();
                        }));
                    }
                }
                else
                {
                    this.BatteryWayTooColdCount = 0;

                    // Shares AnnoyUserCount with the hot path; the prime to 2 below raises the
                    // state again on the next tick at or below -280.
                    AnnoyUserCount++;
                    if (AnnoyUserCount >= ANNOY_USER_COUNT)
                    {
                        AnnoyUserCount = 0;
                        if (this.RudeTemperatureWindow != null)
                            if (!this.RudeTemperatureWindow.IsVisible)
                            {
                                this.BatteryWayTooCold = false;
                                this.BatteryWayTooColdCount = 2;
                            }
                    }
                }
            }
            else
            {
                // Entry needs -280 or below on either battery for two ticks; the popup texts and
                // the charger popup match the hot path.
                if (this.TemperatureBattery1 <= BATTERY_WAY_TOO_COLD_SET || this.TemperatureBattery2 <= BATTERY_WAY_TOO_COLD_SET)
                {
                    this.BatteryWayTooColdCount++;
                    if (this.BatteryWayTooColdCount >= DEBOUNCE_COUNT)
                    {
                        this.BatteryWayTooCold = true;
                        this.BatteryWayTooColdCount = 0;
                        this.AnnoyUserCount = 0;
                        Dispatcher.Invoke(new Action(() =>
                        {
                            if (this.DisableRudeTemperatureMessage == false)
                            {
                                if (this.RudeTemperatureWindow == null)
                                {
                                    this.RudeTemperatureWindow = new WarningWindow();
                                }
                                else
                                {
                                    if (this.RudeTemperatureWindow.IsVisible == false)
                                    {
                                        this.RudeTemperatureWindow = new WarningWindow();
                                    }
                                }

                                if (this.RudeTemperatureWindow != null)
                                {
                                    this.RudeTemperatureWindow.Line1 = Mess.StringTemperatureExtremeTitle; 
                                    if (this.PresentCharger)
                                    {
                                        this.RudeTemperatureWindow.Line2 = "";
                                    }
                                    else
                                    {
                                        this.RudeTemperatureWindow.Line2 = Mess.StringTemperatureExtremeMessage;
                                    }
                                    this.RudeTemperatureWindow.Show();
                                }
                            }

                            if (this.PresentCharger == true && !this.DisableRudeChargerMessage)
                            {
                                if (this.RudeTemperatureChargerWindow == null)
                                {
                                    this.RudeTemperatureChargerWindow = new WarningWindow();
                                }
                                else
                                {
                                    if (this.RudeTemperatureChargerWindow.IsVisible == false)
                                    {
                                        this.RudeTemperatureChargerWindow = new WarningWindow();
                                    }
                                }

                                if (this.RudeTemperatureChargerWindow != null)
                                {
                                    this.RudeTemperatureChargerWindow.Line1 = Mess.StringChargerRequiredTitle; 
                                    this.RudeTemperatureChargerWindow.Line2 = Mess.StringChargerRequiredMessage;
                                    this.RudeTemperatureChargerWindow.Show();
                                }
                            }
                        }));
                    }
                }
                else
                {
                    this.BatteryWayTooColdCount = 0;
                }
            }
        }

        //
        // Battery Degraded
        //
        private const ushort BATTERY_TOO_DEGRADED = 1600; //mAh
        /// <summary>
        /// Capacity is judged only while a battery reports full; a full battery whose full capacity
        /// stays under 1600 for two ticks is reported, and each battery is tracked and toasted
        /// separately.
        /// </summary>
        private bool Battery1Degraded = false;
        private uint Battery1DegradedCount = 0;
        private bool Battery2Degraded = false;
        private uint Battery2DegradedCount = 0;

        /// <summary>
        /// For each battery, raises a toast when it is full and its full capacity reads below
        /// BATTERY_TOO_DEGRADED for DEBOUNCE_COUNT ticks, and clears as soon as it is not full or
        /// reads at or above the limit. For example, full with 1500 on two consecutive ticks raises
        /// the toast, and a later reading of 1600 clears it.
        /// </summary>
        private void UpdateBatteryCapacity()
        {
            //Battery Degraded
            if (this.Battery1Degraded)
            {
                // Unlike temperature, clearing here also removes the shown toast from history by
                // its group.
                if (!this.FullBattery1 || this.FullCapacityBattery1 >= BATTERY_TOO_DEGRADED)
                {
                    this.Battery1Degraded = false;
                    ToastNotificationManagerCompat.History.RemoveGroup(TOAST_GROUP_CAPACITY_1);
                }
                this.Battery1DegradedCount = 0;
            }
            else
            {
                if (!this.DisableNotification && this.FullBattery1 && this.FullCapacityBattery1 < BATTERY_TOO_DEGRADED)
                {
                    this.Battery1DegradedCount++;
                    if (this.Battery1DegradedCount >= DEBOUNCE_COUNT)
                    {
                        this.Battery1Degraded = true;
                        // Both battery toasts carry TOAST_ID_CAPACITY, so tapping either one
                        // reaches the launch handled in the constructor.
                        new ToastContentBuilder()
                            .AddArgument("action", "viewConversation")
                            .AddArgument("conversationId", TOAST_ID_CAPACITY)
                            .AddText(Mess.Write(Mess.StringBatteryTitle))
                            .AddText(Mess.Write(Mess.StringBattery1Message))
                            .Show(toast => {
                                toast.Tag = TOAST_TAG_CAPACITY;
                                toast.Group = TOAST_GROUP_CAPACITY_1;
                            });
                    }
                }
                else
                {
                    this.Battery1DegradedCount = 0;
                }
            }


            //Battery Degraded
            if (this.Battery2Degraded)
            {
                if (!this.FullBattery2 || this.FullCapacityBattery2 >= BATTERY_TOO_DEGRADED)
                {
                    this.Battery2Degraded = false;
                    ToastNotificationManagerCompat.History.RemoveGroup(TOAST_GROUP_CAPACITY_2);
                }
                this.Battery2DegradedCount = 0;
            }
            else
            {
                if (!this.DisableNotification && this.FullBattery2 && this.FullCapacityBattery2 < BATTERY_TOO_DEGRADED)
                {
                    this.Battery2DegradedCount++;
                    if (this.Battery2DegradedCount >= DEBOUNCE_COUNT)
                    {
                        this.Battery2Degraded = true;
                        new ToastContentBuilder()
                            .AddArgument("action", "viewConversation")
                            .AddArgument("conversationId", TOAST_ID_CAPACITY)
                            .AddText(Mess.Write(Mess.StringBatteryTitle))
                            .AddText(Mess.Write(Mess.StringBattery2Message))
                            .Show(toast => {
                                toast.Tag = TOAST_TAG_CAPACITY;
                                toast.Group = TOAST_GROUP_CAPACITY_2;
                            });
                    }
                }
                else
                {
                    this.Battery2DegradedCount = 0;
                }
            }
        }

        //
        // Fan check
        //
        private const ushort RPM_4K = 4000;
        /// <summary>
        /// An RPM within 100 of 4000, 5000 or 6000 maps to an expected PWM of 35, 47 or 60.
        /// MIN_CPU_TEMPERATURE_FOR_FAN is compared with TemperatureCpu to decide that the fan
        /// should be running.
        /// </summary>
        private const ushort RPM_5K = 5000;
        private const ushort RPM_6K = 6000;
        private const ushort RPM_TOLERANCE = 100;
        private const ushort PWM_4K = 35;
        private const ushort PWM_5K = 47;
        private const ushort PWM_6K = 60;
        private const ushort PWM_TOLERANCE = 20;
        private const short MIN_CPU_TEMPERATURE_FOR_FAN = 500;

        /// <summary>
        /// Latch and debounce pairs for the stuck and struggling fan conditions; both post toasts
        /// with the same tag and group.
        /// </summary>
        bool FanStuck = false;
        uint FanStuckCount = 0;
        bool FanStruggling = false;
        uint FanStrugglingCount = 0;

        /// <summary>
        /// Runs two checks. A fan counts as stuck when the CPU is at or above
        /// MIN_CPU_TEMPERATURE_FOR_FAN while both PWM and RPM read zero for two ticks, and that
        /// clears once RPM reaches 4000. A fan counts as struggling when RPM sits in a known band
        /// and PWM stays more than PWM_TOLERANCE above the expected value for two ticks; PWM under
        /// expected plus half the tolerance clears it.
        /// </summary>
        private void UpdateFanSpeed()
        {
            //Check for stuck off fan
            if (this.FanStuck)
            {
                //{woohoo} fan is moving
                if (this.FanRpm >= RPM_4K)
                {
                    // Release is immediate, and the toast is left in history.
                    this.FanStuck = false;
                }
                this.FanStuckCount = 0;
            }
            else
            {
                // Both PWM and RPM must read zero, so a fan that turns slowly, or gets drive but
                // does not turn, does not count as stuck here.
                if (!this.DisableNotification && this.TemperatureCpu >= MIN_CPU_TEMPERATURE_FOR_FAN && this.FanPwm == 0 && this.FanRpm == 0)
                {
                    this.FanStuckCount++;
                    if (this.FanStuckCount >= DEBOUNCE_COUNT)
                    {
                        this.FanStuck = true;
                        new ToastContentBuilder()
                            .AddArgument("action", "viewConversation")
                            .AddArgument("conversationId", TOAST_ID_FAN)
                            .AddText(Mess.Write(Mess.StringFanTitle))
                            .AddText(Mess.Write(Mess.StringFanStuckMessage))
                            .Show(toast => {
                                toast.Tag = TOAST_TAG_FAN;
                                toast.Group = TOAST_GROUP_FAN;
                            });
                    }
                }
                else
                {
                    this.FanStuckCount = 0;
                }
            }

            //Determine expected operations for RPM
            ushort expectedPwm = 0;
            // The bounds are exclusive: 3901 to 4099 maps to 35, while 4100 maps to nothing.
            // Outside all three bands expectedPwm stays 0, and the struggling state is neither
            // raised nor cleared.
            if ((RPM_4K + RPM_TOLERANCE > this.FanRpm) && (RPM_4K - RPM_TOLERANCE < this.FanRpm)) { expectedPwm = PWM_4K; }
            else if ((RPM_5K + RPM_TOLERANCE > this.FanRpm) && (RPM_5K - RPM_TOLERANCE < this.FanRpm)) { expectedPwm = PWM_5K; }
            else if ((RPM_6K + RPM_TOLERANCE > this.FanRpm) && (RPM_6K - RPM_TOLERANCE < this.FanRpm)) { expectedPwm = PWM_6K; }

            //Check for Acceptable RPM
            if (expectedPwm != 0)
            {
                if (this.FanStruggling)
                {
                    // Clears below expected plus half the tolerance, for example 35 + 10 = 45 near
                    // 4000 RPM, which gives hysteresis against the raise point of 55.
                    if ((expectedPwm + PWM_TOLERANCE / 2) > this.FanPwm)
                    {
                        this.FanStruggling = false;
                    }
                    this.FanStrugglingCount = 0;
                }
                else
                {
                    // The raise point is expected plus the full tolerance; for example, a PWM of
                    // 56 or more near 4000 RPM qualifies.
                    if (!this.DisableNotification && (expectedPwm + PWM_TOLERANCE) < this.FanPwm)
                    {
                        this.FanStrugglingCount++;
                        if (this.FanStrugglingCount >= DEBOUNCE_COUNT)
                        {
                            // Shares TOAST_TAG_FAN and TOAST_GROUP_FAN with the stuck toast, so
                            // whichever is shown later replaces the other in history.
                            this.FanStruggling = true;
                            new ToastContentBuilder()
                            .AddArgument("action", "viewConversation")
                            .AddArgument("conversationId", TOAST_ID_FAN)
                            .AddText(Mess.Write(Mess.StringFanTitle))
                            .AddText(Mess.Write(Mess.StringFanStruggleMessage))
                            .Show(toast => {
                                toast.Tag = TOAST_TAG_FAN;
                                toast.Group = TOAST_GROUP_FAN;
                            });
                        }
                    }
                    else
                    {
                        this.FanStrugglingCount = 0;
                    }
                }
            }
        }

        //
        // USB-C Charger Check
        //
        private const ushort USBC_MIN_VOLTAGE = 20000;
        /// <summary>
        /// Compared directly with VoltageUsbcCharger and with PowerUsbcCharger, which holds voltage
        /// times current divided by 1000.
        /// </summary>
        private const ushort USBC_MIN_WATTAGE = 60000; //x1000

        /// <summary>
        /// Latch and counter for an underpowered USB-C charger; raising it shows
        /// RudeUsbcChargerWindow rather than a toast.
        /// </summary>
        private bool ChargerTooWimpy = false;
        private uint ChargerTooWimpyCount = 0;

        /// <summary>
        /// Raises a popup when a USB-C charger is present with voltage below 20000 or computed
        /// power below 60000, and clears it when the charger is gone or both values meet their
        /// minimum, closing the popup. The debounce is DEBOUNCE_COUNT/2, one tick, normally, and
        /// DEBOUNCE_COUNT when either value is zero.
        /// </summary>
        private void UpdateUsbcCharger()
        {
            //Charger too wimpy
            if (this.ChargerTooWimpy)
            {
                // The test reads as not present, or voltage and power both at their minimum,
                // because && binds tighter than ||.
                if (!this.PresentUsbcCharger || this.VoltageUsbcCharger >= USBC_MIN_VOLTAGE && this.PowerUsbcCharger >= USBC_MIN_WATTAGE)
                {
                    this.ChargerTooWimpy = false;
                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (this.RudeUsbcChargerWindow != null)
                            if (this.RudeUsbcChargerWindow.IsVisible)
                                this.RudeUsbcChargerWindow.Close();
                    }));
                }
                this.ChargerTooWimpyCount = 0;
            }
            else
            {
                //Skip evaluation if user has muted it
                if (!this.DisableRudeChargerMessage)
                {
                    // For example, 20000 with 2000 gives a power of 40000, below 60000, so it
                    // qualifies; 15000 with 4000 gives 60000 but fails on voltage.
                    if (this.PresentUsbcCharger && (this.VoltageUsbcCharger < USBC_MIN_VOLTAGE || this.PowerUsbcCharger < USBC_MIN_WATTAGE))
                    {
                        // Integer division gives 2/2 = 1, so a plain low reading raises on its
                        // first tick, while a zero reading waits two ticks.
                        uint debounce = DEBOUNCE_COUNT/2;
                        if (this.VoltageUsbcCharger == 0 || this.PowerUsbcCharger == 0) // charger must be negotiating (usually due to another device on the usb-c port)
                        {
                            debounce = DEBOUNCE_COUNT;
                        } 

                        this.ChargerTooWimpyCount++;
                        if (this.ChargerTooWimpyCount >= debounce)
                        {
                            this.ChargerTooWimpy = true;
                            Dispatcher.Invoke(new Action(() =>
                            {
                                if (this.RudeUsbcChargerWindow == null)
                                {
                                    this.RudeUsbcChargerWindow = new WarningWindow();
                                }
                                else
                                {
                                    if (this.RudeUsbcChargerWindow.IsVisible == false)
                                    {
                                        this.RudeUsbcChargerWindow = new WarningWindow();
                                    }
                                }

                                if (this.RudeUsbcChargerWindow != null)
                                {
                                    this.RudeUsbcChargerWindow.Line1 = Mess.StringUsbcChargerWimpyTitle;
                                    this.RudeUsbcChargerWindow.Line2 = "";
                                    // Only this popup shows the learn button and gets a MaxWidth;
                                    // a new WarningWindow is made whenever the old one is closed,
                                    // so these settings are applied every time.
                                    this.RudeUsbcChargerWindow.buttonLearn.Visibility = Visibility.Visible;
                                    this.RudeUsbcChargerWindow.MaxWidth = 535;
                                    this.RudeUsbcChargerWindow.Show();
                                }
                            }));
                        }
                        // The return keeps the count; muting or a passing reading falls through
                        // and resets it.
                        return;
                    }
                }
                this.ChargerTooWimpyCount = 0;
            }
        }


        //
        // Moisture detection
        //
        bool UsbConnectorsDisabled = false;
        /// <summary>
        /// Latch for the wet-port state and its debounce counter.
        /// </summary>
        uint UsbConnectorsDisabledCount = 0;

        /// <summary>
        /// Enters the wet state after Wet reads true for DEBOUNCE_COUNT ticks, replacing any
        /// earlier moisture toast with a wet one. Leaves it on the first dry reading and replaces
        /// the wet toast with a dry one. Both toasts share a tag and group, and the group is
        /// removed before each is shown, so history holds at most one moisture toast.
        /// </summary>
        private void UpdateMoisture()
        {
            //UsbConnectorsDisabled state active
            if (this.UsbConnectorsDisabled)
            {
                //check if port is dry
                if (!this.Wet)
                {
                    //Release state
                    this.UsbConnectorsDisabled = false;
                    // The wet toast is removed before the dry toast is posted under the same tag
                    // and group.
                    ToastNotificationManagerCompat.History.RemoveGroup(TOAST_GROUP_MOISTURE);

                    new ToastContentBuilder()
                        .AddArgument("action", "viewConversation")
                        .AddArgument("conversationId", TOAST_ID_MOISTURE)
                        .AddText(Mess.Write(Mess.StringDryTitle))
                        .AddText(Mess.Write(Mess.StringDryMessage))
                        .Show(toast => {
                            toast.Tag = TOAST_TAG_MOISTURE;
                            toast.Group = TOAST_GROUP_MOISTURE;
                        });
                }
                this.UsbConnectorsDisabledCount = 0;
                return;
            }
            else
            {
                // Without braces this if governs only the wet test below, so with notifications
                // muted every tick falls through to the count reset and the state is never
                // entered.
                if (!this.DisableNotification)
                    //Is it wet
                    if (this.Wet)
                    {
                        this.UsbConnectorsDisabledCount++;
                        if (this.UsbConnectorsDisabledCount >= DEBOUNCE_COUNT)
                        {
                            //Set UsbConnectorsDisabled state
                            this.UsbConnectorsDisabled = true;

                            ToastNotificationManagerCompat.History.RemoveGroup(TOAST_GROUP_MOISTURE);
                            new ToastContentBuilder()
                                .AddArgument("action", "viewConversation")
                                .AddArgument("conversationId", TOAST_ID_MOISTURE)
                                .AddText(Mess.Write(Mess.StringWetTitle))
                                .AddText(Mess.Write(Mess.StringWetMessage))
                                .Show(toast => {
                                    toast.Tag = TOAST_TAG_MOISTURE;
                                    toast.Group = TOAST_GROUP_MOISTURE;
                                });
                        }
                        // Returning keeps the count between wet ticks; a dry tick falls through
                        // and resets it.
                        return;
                    }
                this.UsbConnectorsDisabledCount = 0;
            }
        }
    }
}
