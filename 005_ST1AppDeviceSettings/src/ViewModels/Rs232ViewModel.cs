/*
 * Binds a built-in and a dock RS-232 port to the view: presence, COM names, sleep behaviour, and a
 * pin-9 mode chosen from five radio-style options per port. Every value lives in an Rs232Model
 * created with this instance. Getters compute from it on each read, and the Update methods raise
 * the change notices that make bindings re-read after the model changes. Each pin-9 option is a
 * pair of model values, a PIN9 mode and a PIN9_VOLTAGE, and setting any option writes both and
 * then refreshes that port's whole group.
 */
using System.Windows;

using ST1AppDeviceSettings.Models;

namespace ST1AppDeviceSettings.ViewModels
{
    public class Rs232ViewModel : ViewModelBase
    {
        /// <summary>
        /// Used only to forward visibility changes to the main window in UpdateVisibility.
        /// </summary>
        private readonly MainWindowViewModel _mwvm;
        private readonly Rs232Model _rs232Model;

        public Rs232ViewModel(MainWindowViewModel mwvm)
        {
            _mwvm = mwvm;
            _rs232Model = new Rs232Model(this);
        }

        internal void Closing()
        {
            _rs232Model.Closing();
        }

        public string ErrorText
        {
            get { return _rs232Model.ErrorText; }
        }

        /// <summary>
        /// Besides ErrorText, refreshes both pin-9 groups, so after the model reports an error the
        /// options show whatever mode the model now holds.
        /// </summary>
        public void UpdateErrorText()
        {
            OnPropertyChanged(nameof(ErrorText));
            UpdateBuiltinPin9UI();
            UpdateDockPin9UI();
        }
        /// <summary>
        /// BothPresent and DefaultTreeExpansion are notified together because the second is derived
        /// from the first.
        /// </summary>
        public void UpdateTreeViews()
        {
            OnPropertyChanged(nameof(BothPresent));
            OnPropertyChanged(nameof(DefaultTreeExpansion));
        }

        /// <summary>
        /// Ends by asking the main window view model to update its RS-232 visibility.
        /// DockConfigEnabled is included, so a change in dock presence also re-checks whether the
        /// dock settings are editable.
        /// </summary>
        public void UpdateVisibility()
        {
            OnPropertyChanged(nameof(BuiltinPresent));
            OnPropertyChanged(nameof(DockPresent));
            OnPropertyChanged(nameof(BothPresent));
            OnPropertyChanged(nameof(DockConfigEnabled));
            _mwvm.UpdateRs232Visibility();
        }

        public void UpdateComNameText()
        {
            OnPropertyChanged(nameof(BuiltinComName));
            OnPropertyChanged(nameof(DockComName));
        }

        /// <summary>
        /// Lists every property that reads BuiltinPin9 or BuiltinPin9Voltage;
        /// BuiltinPowerSupplyDuringSleepEnabled is included because it reads BuiltinPin9asInput.
        /// </summary>
        public void UpdateBuiltinPin9UI()
        {
            OnPropertyChanged(nameof(BuiltinPin9asInput));
            OnPropertyChanged(nameof(BuiltinPin9as5V));
            OnPropertyChanged(nameof(BuiltinPin9as12V));
            OnPropertyChanged(nameof(BuiltinPin9asDtrEnables5V));
            OnPropertyChanged(nameof(BuiltinPin9asDtrEnables12V));
            OnPropertyChanged(nameof(BuiltinPowerSupplyDuringSleepEnabled));
        }

        /// <summary>
        /// Dock counterpart of UpdateBuiltinPin9UI; the dock has no power-during-sleep property to
        /// refresh.
        /// </summary>
        public void UpdateDockPin9UI()
        {
            OnPropertyChanged(nameof(DockPin9asInput));
            OnPropertyChanged(nameof(DockPin9as5V));
            OnPropertyChanged(nameof(DockPin9as12V));
            OnPropertyChanged(nameof(DockPin9asDtrEnables5V));
            OnPropertyChanged(nameof(DockPin9asDtrEnables12V));
        }

        public Visibility RS232page
        {
            get
            {
                // ShowError alone keeps the page visible when neither port is present.
                if (_rs232Model.BuiltinPresent || _rs232Model.DockPresent || _rs232Model.ShowError)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        public Visibility BuiltinPresent
        {
            get 
            {
                if (_rs232Model.BuiltinPresent)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        public Visibility DockPresent
        {
            get
            {
                if (_rs232Model.DockPresent)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        public Visibility BothPresent
        {
            get
            {
                // Visible only when the model reports both ports at once; a single port collapses
                // it.
                if (_rs232Model.BuiltinPresent && _rs232Model.DockPresent)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        public bool DefaultTreeExpansion
        {
            get
            {
                // True exactly when BothPresent is Collapsed, that is when zero or one port is
                // present.
                return Visibility.Collapsed == BothPresent;
            }
        }

        public string BuiltinComName
        {
            get { return _rs232Model.BuiltinComName; }
        }

        public string DockComName
        {
            get { return _rs232Model.DockComName; }
        }

        public bool BuiltInPortEnabled
        {
            get { return _rs232Model.BuiltinPortEnabled; }
            set
            {
                _rs232Model.BuiltinPortEnabled = value;
                // BuiltinPowerSupplyDuringSleepEnabled depends on this flag, so its notice is
                // raised here; this property itself gets no notice.
                OnPropertyChanged(nameof(BuiltinPowerSupplyDuringSleepEnabled));
            }
        }

        public bool BuiltinSignalsEnabledDuringSleep
        {
            // Inverted mapping: the UI option reads true when the model's BuiltinXvrTrackSleep is
            // false, and setting it true stores false.
            get { return !_rs232Model.BuiltinXvrTrackSleep; }
            set { _rs232Model.BuiltinXvrTrackSleep = !value; }
        }

        public bool BuiltinDisablePowerSupplyDuringSleep
        {
            // Direct mapping, unlike the property above: true in the UI means
            // BuiltinRiPowerTrackSleep is true.
            get { return _rs232Model.BuiltinRiPowerTrackSleep; }
            set { _rs232Model.BuiltinRiPowerTrackSleep = value; }
        }

        public bool BuiltinPin9asInput
        {
            get { return _rs232Model.BuiltinPin9 == Rs232Model.PIN9.Input; }
            // The passed value is ignored, so any set selects Input. Voltage keeps its previous
            // value, and the group refresh makes the other options re-read as false.
            set
            {
                _rs232Model.BuiltinPin9 = Rs232Model.PIN9.Input;
                UpdateBuiltinPin9UI();
            }
        }

        public bool DockPin9asInput
        {
            get { return _rs232Model.DockPin9 == Rs232Model.PIN9.Input; }
            // Dock counterpart of BuiltinPin9asInput; the dock voltage is also left unchanged.
            set
            {
                _rs232Model.DockPin9 = Rs232Model.PIN9.Input;
                UpdateDockPin9UI();
            }
        }
        
        public bool BuiltinPin9as5V
        {
            get
            {
                // True only for RI_Power mode at 5 V; the same voltage under Track_DTR belongs to
                // BuiltinPin9asDtrEnables5V.
                if ((Rs232Model.PIN9.RI_Power == _rs232Model.BuiltinPin9) && (Rs232Model.PIN9_VOLTAGE._5V == _rs232Model.BuiltinPin9Voltage))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            // Voltage is written before the mode, then the group is refreshed. Example: choosing
            // this after the 12 V DTR option leaves BuiltinPin9 at RI_Power and the voltage at
            // _5V, so only this getter reads true.
            set
            {
                _rs232Model.BuiltinPin9Voltage = Rs232Model.PIN9_VOLTAGE._5V;
                _rs232Model.BuiltinPin9 = Rs232Model.PIN9.RI_Power;
                UpdateBuiltinPin9UI();
            }
        }
        
        public bool DockPin9as5V
        {
            get
            {
                if ((Rs232Model.PIN9.RI_Power == _rs232Model.DockPin9) && (Rs232Model.PIN9_VOLTAGE._5V == _rs232Model.DockPin9Voltage))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                // Same write order as the built-in version, applied to the dock's pin-9 values.
                _rs232Model.DockPin9Voltage = Rs232Model.PIN9_VOLTAGE._5V;
                _rs232Model.DockPin9 = Rs232Model.PIN9.RI_Power;
                UpdateDockPin9UI();
            }
        }

        public bool BuiltinPin9as12V
        {
            get
            {
                if ((Rs232Model.PIN9.RI_Power == _rs232Model.BuiltinPin9) && (Rs232Model.PIN9_VOLTAGE._12V == _rs232Model.BuiltinPin9Voltage))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                _rs232Model.BuiltinPin9Voltage = Rs232Model.PIN9_VOLTAGE._12V;
                _rs232Model.BuiltinPin9 = Rs232Model.PIN9.RI_Power;
                UpdateBuiltinPin9UI();
            }
        }

        public bool DockPin9as12V
        {
            get
            {
                if ((Rs232Model.PIN9.RI_Power == _rs232Model.DockPin9) && (Rs232Model.PIN9_VOLTAGE._12V == _rs232Model.DockPin9Voltage))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                _rs232Model.DockPin9Voltage = Rs232Model.PIN9_VOLTAGE._12V;
                _rs232Model.DockPin9 = Rs232Model.PIN9.RI_Power;
                UpdateDockPin9UI();
            }
        }

        public bool BuiltinPin9asDtrEnables5V
        {
            get
            {
                if ((Rs232Model.PIN9.Track_DTR == _rs232Model.BuiltinPin9) && (Rs232Model.PIN9_VOLTAGE._5V == _rs232Model.BuiltinPin9Voltage))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            // Same pair of writes as the 5 V power option, but with Track_DTR as the mode.
            set
            {
                _rs232Model.BuiltinPin9Voltage = Rs232Model.PIN9_VOLTAGE._5V;
                _rs232Model.BuiltinPin9 = Rs232Model.PIN9.Track_DTR;
                UpdateBuiltinPin9UI();
            }
        }
        
        public bool DockPin9asDtrEnables5V
        {
            get
            {
                if ((Rs232Model.PIN9.Track_DTR == _rs232Model.DockPin9) && (Rs232Model.PIN9_VOLTAGE._5V == _rs232Model.DockPin9Voltage))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                _rs232Model.DockPin9Voltage = Rs232Model.PIN9_VOLTAGE._5V;
                _rs232Model.DockPin9 = Rs232Model.PIN9.Track_DTR;
                UpdateDockPin9UI();
            }
        }

        public bool BuiltinPin9asDtrEnables12V
        {
            get
            {
                if ((Rs232Model.PIN9.Track_DTR == _rs232Model.BuiltinPin9) && (Rs232Model.PIN9_VOLTAGE._12V == _rs232Model.BuiltinPin9Voltage))
                {
                    return true;
                }
                return false;
            }
            set
            {
                _rs232Model.BuiltinPin9Voltage = Rs232Model.PIN9_VOLTAGE._12V;
                _rs232Model.BuiltinPin9 = Rs232Model.PIN9.Track_DTR;
                UpdateBuiltinPin9UI();
            }
        }

        public bool DockPin9asDtrEnables12V
        {
            get
            {
                if ((Rs232Model.PIN9.Track_DTR == _rs232Model.DockPin9) && (Rs232Model.PIN9_VOLTAGE._12V == _rs232Model.DockPin9Voltage))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                _rs232Model.DockPin9Voltage = Rs232Model.PIN9_VOLTAGE._12V;
                _rs232Model.DockPin9 = Rs232Model.PIN9.Track_DTR;
                UpdateDockPin9UI();
            }
        }

        public bool BuiltinPowerSupplyDuringSleepEnabled
        {
            get
            {
                // True only when the built-in port is enabled and pin 9 is not in Input mode. For
                // example, enabled with Input gives false, and enabled with 12 V power gives true.
                if (BuiltInPortEnabled && !BuiltinPin9asInput)
                {
                    return true;
                }
                return false;
            }
        }

        public bool DockConfigEnabled
        {
            get
            {
                // Inverts the model's DockNotConfigurable flag; its notice is raised from
                // UpdateVisibility.
                return !_rs232Model.DockNotConfigurable;
            }
        }

        /// <summary>
        /// Labels are translated on every read and are not cached.
        /// </summary>
        public string StringRs232Rs232Port { get { return Translations.Translate(Translations.StringRs232Rs232Port); } }
        public string StringRs232ConfigureSignals { get { return Translations.Translate(Translations.StringRs232ConfigureSignals); } }
        public string StringRs232ConfigurePin9 { get { return Translations.Translate(Translations.StringRs232ConfigurePin9); } }
        public string StringRs232Pin9Input { get { return Translations.Translate(Translations.StringRs232Pin9Input); } }
        public string StringRs232Pin9Power5V { get { return Translations.Translate(Translations.StringRs232Pin9Power5V); } }
        public string StringRs232Pin9Power12V { get { return Translations.Translate(Translations.StringRs232Pin9Power12V); } }
        public string StringRs232Pin9DtrEnabled5V { get { return Translations.Translate(Translations.StringRs232Pin9DtrEnabled5V); } }
        public string StringRs232Pin9DtrEnabled12V { get { return Translations.Translate(Translations.StringRs232Pin9DtrEnabled12V); } }
        public string StringRs232Pin9DisablePowerSleep { get { return Translations.Translate(Translations.StringRs232Pin9DisablePowerSleep); } }
        public string StringRs232BuiltInPort { get { return Translations.Translate(Translations.StringRs232BuiltInPort); } }
        public string StringRs232DockPort { get { return Translations.Translate(Translations.StringRs232DockPort); } }
        public string StringOnOffButtonOff { get { return Translations.Translate(Translations.StringOnOffButtonOff); } }
        public string StringOnOffButtonOn { get { return Translations.Translate(Translations.StringOnOffButtonOn); } }
    }
}
