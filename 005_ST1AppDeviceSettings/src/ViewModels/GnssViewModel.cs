/*
 * Binds the GNSS settings page to one GnssModel. Each sentence toggle reads and writes the model
 * directly, and every write re-raises RestoreDefaultsButtonEnabled so the restore button tracks
 * whether the settings differ from their defaults. A modem reset runs on a BackgroundWorker. The
 * reset command starts it, and DoWork marks a reset in progress, disables the GNSS buttons and
 * calls the model's ResetModem with the worker so progress flows back through ProgressChanged into
 * ResetModemProgress. DoWork then re-raises every sentence property and re-enables the buttons,
 * and RunWorkerCompleted clears the model's ModemNeedsReset flag.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using ST1AppDeviceSettings.Models;

namespace ST1AppDeviceSettings.ViewModels
{
    public class GnssViewModel : ViewModelBase
    {
        /// <summary>
        /// Every property here reads or writes this model rather than holding its own copy. The
        /// model is constructed with a reference to this view model.
        /// </summary>
        internal readonly GnssModel gnssModel;

        /// <summary>
        /// A single worker is reused for every modem reset, and its IsBusy state is what keeps two
        /// resets from overlapping.
        /// </summary>
        internal readonly BackgroundWorker worker;

        /// <summary>
        /// These are the two values assigned to ResetModemTag: Updating while DoWork runs, and
        /// Normal before the first reset and after each reset finishes.
        /// </summary>
        internal const String BUTTON_UPDATING = "Updating";

        internal const String BUTTON_NORMAL = "Normal";

        public GnssViewModel()
        {
            bModemResetting = false;
            gnssModel = new GnssModel(this);
            ResetModemTag = BUTTON_NORMAL;
            worker = new BackgroundWorker();
            // ReportProgress on this worker throws InvalidOperationException unless this is true,
            // so without it no progress would reach ResetModem_ProgressChanged.
            worker.WorkerReportsProgress = true;
            // CancelAsync would throw, so a reset cannot be cancelled once it has started.
            worker.WorkerSupportsCancellation = false;
            // DoWork runs on a thread-pool thread. ProgressChanged and RunWorkerCompleted are
            // raised on the thread that called RunWorkerAsync when that thread has a
            // synchronization context, such as the WPF dispatcher.
            worker.DoWork += ResetModem_DoWork;
            worker.RunWorkerCompleted += ResetModem_RunWorkCompleted;
            worker.ProgressChanged += ResetModem_ProgressChanged;
        }

        #region GNSS Model Display Controls

        /// <summary>
        /// GnssModelText and ErrorText are read from the model on each access. Only ErrorText has a
        /// refresh hook, UpdateErrorText.
        /// </summary>
        public String GnssModelText
        {
            get { return (gnssModel.GnssModelText); }
        }

        public String ErrorText
        {
            get { return (gnssModel.ErrorText); }
        }

        /// <summary>
        /// Raises a change for ErrorText only. Call it after the model's error text changes,
        /// because the getter reads the model and nothing else tells the binding to refresh.
        /// </summary>
        public void UpdateErrorText()
        {
            OnPropertyChanged("ErrorText");
        }

        public Visibility ResetModemButtonVisibility
        {
            get { return (gnssModel.ResetModemButtonVisibility); }
        }

        public void UpdateResetModemButtonVisibility()
        {
            OnPropertyChanged("ResetModemButtonVisibility");
        }

        #endregion

        #region Reset Modem Buttons

        internal ICommand _resetModemButtonClicked;

        /// <summary>
        /// The RelayCommand is created on first read and cached in _resetModemButtonClicked, so
        /// every binding gets the same instance.
        /// </summary>
        public ICommand ResetModemButtonClicked
        {
            get
            {
                return _resetModemButtonClicked ?? (_resetModemButtonClicked = new RelayCommand(
                    x =>
                    {
                        // RunWorkerAsync throws if the worker is already busy: a second click
                        // before the worker disables the buttons is ignored.
                        if (!worker.IsBusy)
                            worker.RunWorkerAsync();
                    }
                    ));
            }
        }


        #region Reset Modem Background Worker

        internal int _resetModemProgress;

        internal String _resetModemTag;

        /// <summary>
        /// Set only from the start to the end of ResetModem_DoWork. GnssButtonsEnabled returns
        /// false while it is true.
        /// </summary>
        internal bool bModemResetting;
 
        /// <summary>
        /// Runs on the worker thread, and the order of its steps matters. The tag and flag are set,
        /// and GnssButtonsEnabled is raised, before the slow ResetModem call so the buttons stay
        /// disabled throughout it.
        /// </summary>
        internal void ResetModem_DoWork(object sender, DoWorkEventArgs e)
        {
            ResetModemTag = BUTTON_UPDATING;
            bModemResetting = true;
            OnPropertyChanged("GnssButtonsEnabled");

            // The worker is passed so the model can report progress through it. A false result
            // brings up an error message, but the steps below still run so the page is refreshed
            // and unlocked either way.
            bool bResult = gnssModel.ResetModem(worker);
            if (!bResult)
            {
                MessageBox.Show(Translations.Translate(Translations.StringErrorResettingModem));
            }

            // update UI
            OnPropertyChanged("GpsGgaSentence");
            OnPropertyChanged("GpsGsaSentence");
            OnPropertyChanged("GpsGsvSentence");
            OnPropertyChanged("GpsRmcSentence");
            OnPropertyChanged("GpsVtgSentence");
            OnPropertyChanged("GlonassGnsSentence");
            OnPropertyChanged("GlonassGsaSentence");
            OnPropertyChanged("GlonassGsvSentence");
            OnPropertyChanged("GalileoGgaSentence");
            OnPropertyChanged("GalileoGsaSentence");
            OnPropertyChanged("GalileoGsvSentence");
            OnPropertyChanged("GalileoRmcSentence");
            OnPropertyChanged("GalileoVtgSentence");
            OnPropertyChanged("GalileoGnsSentence");
            OnPropertyChanged("BeiDouGsaSentence");
            OnPropertyChanged("BeiDouGsvSentence");

            // Cleared only after all sixteen sentence properties above have been raised, so
            // GnssButtonsEnabled turns true again only once the toggles have re-read the model.
            bModemResetting = false;
            OnPropertyChanged("GnssButtonsEnabled");
            ResetModemTag = BUTTON_NORMAL;
        }
        
        /// <summary>
        /// Runs after DoWork returns, whether or not ResetModem succeeded, and clears the model's
        /// ModemNeedsReset flag.
        /// </summary>
        internal void ResetModem_RunWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            gnssModel.ModemNeedsReset = false;
        }

        public int ResetModemProgress
        {
            get { return (_resetModemProgress); }
            set
            {
                _resetModemProgress = value;
                OnPropertyChanged("ResetModemProgress");
            }
        }

        /// <summary>
        /// Copies each reported percentage into ResetModemProgress. For example, a
        /// ReportProgress(40) call from the model sets ResetModemProgress to 40 and raises its
        /// change.
        /// </summary>
        internal void ResetModem_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ResetModemProgress = e.ProgressPercentage;
        }

        #endregion

        /// <summary>
        /// Each set raises a change, even when the value is the same as before.
        /// </summary>
        public String ResetModemTag
        {
            get { return (_resetModemTag); }
            set
            {
                _resetModemTag = value;
                OnPropertyChanged("ResetModemTag");
            }
        }
        #endregion

        #region SentenceVisibility

        /// <summary>
        /// The visibility values come straight from the model, and this class raises no change for
        /// them, so they are refreshed only when a binding reads them again.
        /// </summary>
        public Visibility BeiDouVisibility
        {
            get { return (gnssModel.BeiDouVisibility); }
        }

        public Visibility GalileoGgaVisibility
        {
            get { return (gnssModel.GalileoGgaVisibility); }
        }

        public Visibility GalileoGsaVisibility
        {
            get { return (gnssModel.GalileoGsaVisibility); }
        }

        public Visibility GalileoRmcVisibility
        {
            get { return (gnssModel.GalileoRmcVisibility); }
        }

        public Visibility GalileoVtgVisibility
        {
            get { return (gnssModel.GalileoVtgVisibility); }
        }

        public Visibility GalileoGnsVisibility
        {
            get { return (gnssModel.GalileoGnsVisibility); }
        }

        #endregion

        #region Nmea Sentence GPS
        /// <summary>
        /// Combines two conditions. It is false during a reset regardless of the model; otherwise
        /// it returns the model's own GnssButtonsEnabled. DoWork raises this name at the start and
        /// at the end of each reset.
        /// </summary>
        public bool GnssButtonsEnabled
        {
            get { return (!bModemResetting && gnssModel.GnssButtonsEnabled); }
        }

        /// <summary>
        /// Every sentence toggle below follows the same pattern. The getter reads the model. The
        /// setter writes the model and then raises RestoreDefaultsButtonEnabled, because any single
        /// change can move the settings to or from their defaults. The setter raises no change for
        /// its own name.
        /// </summary>
        public bool GpsGgaSentence
        {
            get { return (gnssModel.GpsGgaSentence); }
            set
            {
                gnssModel.GpsGgaSentence = value;
                OnPropertyChanged("RestoreDefaultsButtonEnabled");
            }
        }

        public bool GpsGsaSentence
        {
            get { return (gnssModel.GpsGsaSentence); }
            set
            {
                gnssModel.GpsGsaSentence = value;
                OnPropertyChanged("RestoreDefaultsButtonEnabled");
            }
        }

        public bool GpsGsvSentence
        {
            get { return (gnssModel.GpsGsvSentence); }
            set
            {
                gnssModel.GpsGsvSentence = value;
                OnPropertyChanged("RestoreDefaultsButtonEnabled");
            }
        }

        public bool GpsRmcSentence
        {
            get { return (gnssModel.GpsRmcSentence); }
            set
            {
                gnssModel.GpsRmcSentence = value;
                OnPropertyChanged("RestoreDefaultsButtonEnabled");
            }
        }

        public bool GpsVtgSentence
        {
            get { return (gnssModel.GpsVtgSentence); }
            set
            {
                gnssModel.GpsVtgSentence = value;
                OnPropertyChanged("RestoreDefaultsButtonEnabled");
            }
        }
        #endregion

        #region NmeaGlonass

        public bool GlonassGnsSentence
        {
            get { return (gnssModel.GlonassGnsSentence); }
            set
            {
                gnssModel.GlonassGnsSentence = value;
                OnPropertyChanged("RestoreDefaultsButtonEnabled");
            }
        }

        public bool GlonassGsaSentence
        {
            get { return (gnssModel.GlonassGsaSentence); }
            set
            {
                gnssModel.GlonassGsaSentence = value;
                OnPropertyChanged("RestoreDefaultsButtonEnabled");
            }
        }

        public bool GlonassGsvSentence
        {
            get { return (gnssModel.GlonassGsvSentence); }
            set
            {
                gnssModel.GlonassGsvSentence = value;
                OnPropertyChanged("RestoreDefaultsButtonEnabled");
            }
        }
        #endregion

        #region NmeaGalileo
        public bool GalileoGgaSentence
        {
            get { return (gnssModel.GalileoGgaSentence); }
            set
            {
                gnssModel.GalileoGgaSentence = value;
                OnPropertyChanged("RestoreDefaultsButtonEnabled");
            }
        }

        public bool GalileoGsaSentence
        {
            get { return (gnssModel.GalileoGsaSentence); }
            set
            {
                gnssModel.GalileoGsaSentence = value;
                OnPropertyChanged("RestoreDefaultsButtonEnabled");
            }
        }

        public bool GalileoGsvSentence
        {
            get { return (gnssModel.GalileoGsvSentence); }
            set
            {
                gnssModel.GalileoGsvSentence = value;
                OnPropertyChanged("RestoreDefaultsButtonEnabled");
            }
        }

        public bool GalileoRmcSentence
        {
            get { return (gnssModel.GalileoRmcSentence); }
            set
            {
                gnssModel.GalileoRmcSentence = value;
                OnPropertyChanged("RestoreDefaultsButtonEnabled");
            }
        }

        public bool GalileoVtgSentence
        {
            get { return (gnssModel.GalileoVtgSentence); }
            set
            {
                gnssModel.GalileoVtgSentence = value;
                OnPropertyChanged("RestoreDefaultsButtonEnabled");
            }
        }

        public bool GalileoGnsSentence
        {
            get { return (gnssModel.GalileoGnsSentence); }
            set
            {
                gnssModel.GalileoGnsSentence = value;
                OnPropertyChanged("RestoreDefaultsButtonEnabled");
            }
        }


        #endregion

        #region NmeaBeiDou

        public bool BeiDouGsaSentence
        {
            get { return (gnssModel.BeiDouGsaSentence); }
            set
            {
                gnssModel.BeiDouGsaSentence = value;
                OnPropertyChanged("RestoreDefaultsButtonEnabled");
            }
        }

        public bool BeiDouGsvSentence
        {
            get { return (gnssModel.BeiDouGsvSentence); }
            set
            {
                gnssModel.BeiDouGsvSentence = value;
                OnPropertyChanged("RestoreDefaultsButtonEnabled");
            }
        }

        #endregion

        #region RestoreDefaultsButton
        /// <summary>
        /// True when the model reports that at least one GNSS setting differs from its default. It
        /// is recomputed on each read, so it updates whenever a sentence setter or the restore
        /// command raises it.
        /// </summary>
        public bool RestoreDefaultsButtonEnabled
        {
            get { return (!gnssModel.AreGnssSettingsAtDefault()); }
        }

        internal ICommand _gnssRestoreDefaults;

        public ICommand GnssRestoreDefaults
        {
            get
            {
                // SetDefaults changes only the model. The enabled state and then every sentence
                // toggle are raised afterwards so bound controls show the default values; without
                // these calls the toggles would keep showing the old values.
                return _gnssRestoreDefaults ?? (_gnssRestoreDefaults = new RelayCommand(
                    x =>
                    {
                        gnssModel.SetDefaults();
                        OnPropertyChanged("RestoreDefaultsButtonEnabled");
                        OnPropertyChanged("GpsGgaSentence");
                        OnPropertyChanged("GpsGsaSentence");
                        OnPropertyChanged("GpsGsvSentence");
                        OnPropertyChanged("GpsRmcSentence");
                        OnPropertyChanged("GpsVtgSentence");
                        OnPropertyChanged("GlonassGnsSentence");
                        OnPropertyChanged("GlonassGsaSentence");
                        OnPropertyChanged("GlonassGsvSentence");
                        OnPropertyChanged("GalileoGgaSentence");
                        OnPropertyChanged("GalileoGsaSentence");
                        OnPropertyChanged("GalileoGsvSentence");
                        OnPropertyChanged("GalileoRmcSentence");
                        OnPropertyChanged("GalileoVtgSentence");
                        OnPropertyChanged("GalileoGnsSentence");
                        OnPropertyChanged("BeiDouGsaSentence");
                        OnPropertyChanged("BeiDouGsvSentence");
                    }
                    ));
            }
        }
        #endregion

        #region Translated Strings

        /// <summary>
        /// Each label is looked up through Translations.Translate on every read rather than cached.
        /// </summary>
        public String StringGnssResetModem
        {
            get { return (Translations.Translate(Translations.StringGnssResetModem)); }
        }

        public String StringGnssModemNeedsResetMessage
        {
            get { return (Translations.Translate(Translations.StringGnssModemNeedsResetMessage)); }
        }

        public String StringGnssGpsDescription
        {
            get { return (Translations.Translate(Translations.StringGnssGpsDescription)); }
        }

        public String StringGnssGlonassDescription
        {
            get { return (Translations.Translate(Translations.StringGnssGlonassDescription)); }
        }

        public String StringGnssGalileoDescription
        {
            get { return (Translations.Translate(Translations.StringGnssGalileoDescription)); }
        }

        public String StringGnssBeiDouDescription
        {
            get { return (Translations.Translate(Translations.StringGnssBeiDouDescription)); }
        }

        public String StringGnssRestoreDefaultsDescription
        {
            get
            {
                return (Translations.Translate(Translations.StringGnssRestoreDefaultsDescription));
            }
        }

        public String StringRestoreDefaults
        {
            get { return (Translations.Translate(Translations.StringRestoreDefaults)); }
        }

        public String StringOnOffButtonOff
        {
            get { return (Translations.Translate(Translations.StringOnOffButtonOff)); }
        }

        public String StringOnOffButtonOn
        {
            get { return (Translations.Translate(Translations.StringOnOffButtonOn)); }
        }
        #endregion

    }
}
