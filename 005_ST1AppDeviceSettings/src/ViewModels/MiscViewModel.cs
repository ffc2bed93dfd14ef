/*
 * Exposes battery-storage status, a shutdown command and a restore-all-defaults restart to WPF
 * bindings, with almost every value read live from a MiscModel built in the constructor. The model
 * is handed this instance and the raw argument string. The view model keeps no copies of model
 * state, so its public Update methods are what make bindings re-read values that changed in the
 * model. Battery text and colour are rebuilt on each read from model flags, charge levels and
 * charging status, and Closing passes straight through to the model.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ST1AppDeviceSettings.ViewModels
{
    public class MiscViewModel : ViewModelBase
    {
        private MainWindowViewModel _mwvm;

        /// <summary>
        /// Source of state for every computed property below; readonly, so bindings always reach
        /// the same model instance.
        /// </summary>
        private readonly Models.MiscModel miscModel;

        public MiscViewModel(MainWindowViewModel mwvm, string miscArgs)
        {
            _mwvm = mwvm;
            // Passing this gives the model a reference back to this view model; miscArgs is handed
            // over unparsed.
            miscModel = new Models.MiscModel(this, miscArgs);
        }

        public void Closing()
        {
            miscModel.Closing();
        }

        public string ErrorText { get { return miscModel.ErrorText; } }
        /// <summary>
        /// Only raises a change notice: ErrorText has no backing field, so without this call a
        /// binding keeps showing the model's old text.
        /// </summary>
        public void UpdateErrorText()
        {
            OnPropertyChanged(nameof(ErrorText));
        }

        /// <summary>
        /// Notifies every battery-dependent property at once; all of them are computed from model
        /// state, so a new property that reads battery data must be added here or its binding goes
        /// stale.
        /// </summary>
        public void UpdateBatteryPrep()
        {
            OnPropertyChanged(nameof(ValidPowerColor));
            OnPropertyChanged(nameof(BatteryStorage1));
            OnPropertyChanged(nameof(BatteryStorage2));
            OnPropertyChanged(nameof(PrepareBatteries));
            OnPropertyChanged(nameof(PrepareBatteriesVisible));
            OnPropertyChanged(nameof(ShutdownBatteriesVisible));
        }

        public bool PrepareBatteries
        {
            get { return miscModel.PrepareBatteries; }
            // Writes through to the model without a change notice, so PrepareBatteriesVisible only
            // updates once UpdateBatteryPrep runs.
            set
            {
                miscModel.PrepareBatteries = value;
            }
        }

        public Brush ValidPowerColor
        {
            get 
            {
                // True from the model keeps the theme's normal text brush and false paints red; a
                // new red brush is created on each read.
                if (miscModel.GetExternalPowerStatus())
                {
                    return SystemColors.WindowTextBrush;
                }
                else
                {
                    return new SolidColorBrush(Colors.Red);
                }
            }
        }

        public Visibility PrepareBatteriesVisible
        {
            get
            {
                // Collapsed rather than Hidden, so the section takes no layout space while
                // PrepareBatteries is false.
                if (PrepareBatteries == false)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        public Visibility ShutdownBatteriesVisible
        {
            get
            {
                // Decided by the model's ReadyToShutdown flag alone, independent of
                // PrepareBatteries.
                if (miscModel.ReadyToShutdown == false)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        public string BatteryStorage1
        {
            get
            {
                // The label is followed by either a charge figure with an optional state or the
                // not-present text. The model level is divided by ten, so 870 shows as 87%.
                // GetChargingStatus(true) selects battery 1: positive appends the charging text,
                // negative the discharging text, and zero appends nothing.
                string status = Translations.Translate(Translations.StringAboutBattery1StatusLabel);

                if (miscModel.PresentB1)
                {
                    status += " " + (miscModel.ChargeLevelB1 / 10).ToString() + "%";
                    if (miscModel.GetChargingStatus(true) > 0)
                    {
                        status += " (" + Translations.Translate(Translations.StringMiscBatteryStorageCharging) + ")";
                    }
                    else if (miscModel.GetChargingStatus(true) < 0)
                    {
                        status += " (" + Translations.Translate(Translations.StringMiscBatteryStorageDischarging) + ")";
                    }
                }
                else
                {
                    status += " " + Translations.Translate(Translations.StringNotPresent);
                }

                return status; 
            }
        }

        public string BatteryStorage2
        {
            get
            {
                // Same layout as BatteryStorage1; passing false to GetChargingStatus selects this
                // battery.
                string status = Translations.Translate(Translations.StringAboutBattery2StatusLabel);

                if (miscModel.PresentB2)
                {
                    status += " " + (miscModel.ChargeLevelB2 / 10).ToString() + "%";

                    if (miscModel.GetChargingStatus(false) > 0)
                    {
                        status += " (" + Translations.Translate(Translations.StringMiscBatteryStorageCharging) + ")";
                    }
                    else if (miscModel.GetChargingStatus(false) < 0)
                    {
                        status += " (" + Translations.Translate(Translations.StringMiscBatteryStorageDischarging) + ")";
                    }
                }
                else
                {
                    status += " " + Translations.Translate(Translations.StringNotPresent);
                }

                return status;
            }
        }

        private ICommand _miscShutdown;
        public ICommand MiscShutdownButtonClicked
        {
            // Created on first read and cached, so the view always binds the same command object;
            // it calls the model's Shutdown with no confirmation step in this class.
            get { return _miscShutdown ?? (_miscShutdown = new RelayCommand(x => { miscModel.Shutdown(); })); }
        }

        private ICommand _miscRestoreAllDefaults;
        public ICommand MiscRestoreAllDefaults
        {
            get
            {
                return _miscRestoreAllDefaults ?? (_miscRestoreAllDefaults = new RelayCommand(x =>
                {
                    try
                    {
                        // Relaunches this same executable with the runas verb, which makes Windows
                        // ask for elevation, and passes RESTART_RESTORE_ALL_DEFAULTS as its
                        // argument.
                        Process.Start(new ProcessStartInfo()
                        {
                            FileName = Assembly.GetExecutingAssembly().Location,
                            Verb = "runas",
                            Arguments = Models.MiscModel.RESTART_RESTORE_ALL_DEFAULTS
                        });
                        // Shutdown is queued on the dispatcher rather than called inline, so it
                        // runs after this handler returns. It is reached only if Process.Start did
                        // not throw, so a refused elevation prompt leaves this instance running.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Application.Current.Shutdown();
                        }));
                    }
                    catch
                    {
                        // UAC denied 
                    }
                }));
            }
        }

        // Battery Storage
        public string StringMiscBatteryStorageSwitchDescription { get { return Translations.Translate(Translations.StringMiscBatteryStorageSwitchDescription); } }
        /// <summary>
        /// Each label getter calls Translations on every read; nothing is cached.
        /// </summary>
        public string StringMiscBatteryStorageAppDescription { get { return Translations.Translate(Translations.StringMiscBatteryStorageAppDescription); } }
        public string StringMiscBatteryStorageAppDescriptionA { get { return Translations.Translate(Translations.StringMiscBatteryStorageAppDescriptionA); } }
        public string StringMiscBatteryStorageAppDescriptionB { get { return Translations.Translate(Translations.StringMiscBatteryStorageAppDescriptionB); } }
        public string StringMiscBatteryStorageCharging { get { return Translations.Translate(Translations.StringMiscBatteryStorageCharging); } }
        public string StringMiscBatteryStorageDischarging { get { return Translations.Translate(Translations.StringMiscBatteryStorageDischarging); } }
        public string StringMiscBatteryStorageButtonDescription { get { return Translations.Translate(Translations.StringMiscBatteryStorageButtonDescription); } }
        public string StringMiscBatteryStorageDescriptionShutdown { get { return Translations.Translate(Translations.StringMiscBatteryStorageDescriptionShutdown); } }
        public string StringMiscBatteryStorageButtonDescriptionA { get { return Translations.Translate(Translations.StringMiscBatteryStorageButtonDescriptionA); } }
        public string StringMiscBatteryStorageButtonDescriptionB { get { return Translations.Translate(Translations.StringMiscBatteryStorageButtonDescriptionB); } }
        public string StringMiscBatteryStorageButtonDescriptionC { get { return Translations.Translate(Translations.StringMiscBatteryStorageButtonDescriptionC); } }
        
        // Restore defaults
        public string StringMiscRestoreAllDefaultsDescription { get { return Translations.Translate(Translations.StringMiscRestoreAllDefaultsDescription); } }
        public string StringRestoreDefaults { get { return Translations.Translate(Translations.StringRestoreDefaults); } }


        public string StringOnOffButtonOff { get { return Translations.Translate(Translations.StringOnOffButtonOff); } }
        public string StringOnOffButtonOn { get { return Translations.Translate(Translations.StringOnOffButtonOn); } }
    }
}
