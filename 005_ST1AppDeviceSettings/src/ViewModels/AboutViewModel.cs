/*
 * Supplies the About page's WPF bindings with device details, charger and battery status, and
 * translated labels. The constructor builds an AboutModel, passing this view model to it, and
 * every data property reads straight from that model, so values live in the model and nothing is
 * cached here. Because the getters only read, the view picks up new values only when one of the
 * Update methods raises PropertyChanged for its group of names. The raw EC version and the two
 * button commands go to the shared MainWindowViewModel instead of the model. Closing forwards to
 * the model when the page shuts down.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ST1AppDeviceSettings.Models;


namespace ST1AppDeviceSettings.ViewModels
{
    public class AboutViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared main-window view model, assigned only in the constructor; it holds the raw EC
        /// version and the actions behind both commands, so it must be non-null before either is
        /// used.
        /// </summary>
        MainWindowViewModel _mwvm;

        /// <summary>
        /// Sole source of every displayed device value; built once per view model.
        /// </summary>
        private readonly AboutModel _aboutModel;

        /// <summary>
        /// Created lazily on first read and then cached, so repeated binding queries get the same
        /// command instance.
        /// </summary>
        private ICommand _batteryLearnMoreClicked;
        private ICommand _regulatoryButtonClicked;

        #region Constructors

        /// <summary>
        /// _mwvm is stored before the model is built, so it is already set if anything run during
        /// model construction reaches EcVersionRaw or the commands.
        /// </summary>
        public AboutViewModel(MainWindowViewModel mwvm)
        {
            _mwvm = mwvm;
            _aboutModel = new AboutModel(this);
        }
        #endregion

        /// <summary>
        /// Forwards shutdown to the model; the About view calls this when its page closes.
        /// </summary>
        internal void Closing()
        {
            _aboutModel.Closing();
        }

        #region Generic
        /// <summary>
        /// Plain pass-through; each binding read returns whatever the model holds at that moment.
        /// </summary>
        public string SerialNumber
        {
            get { return _aboutModel.SerialNumber; }
        }
        public string ModelNumber
        {
            get { return _aboutModel.ModelNumber; }
        }
        public string Uuid
        {
            get { return _aboutModel.Uuid; }
        }
        public string OriginalOsVersion
        {
            get { return _aboutModel.OriginalOsVersion; }
        }
        public string PatchOsVersion
        {
            get { return _aboutModel.PatchOsVersion; }
        }
        /// <summary>
        /// Raises a change only for PatchOsVersion; OriginalOsVersion and the other generic values
        /// are not refreshed by this call.
        /// </summary>
        public void UpdatePatchOsVersion()
        {
            OnPropertyChanged("PatchOsVersion");
        }

        public string BiosProductName
        {
            get { return _aboutModel.BiosProductName; }
        }
        public string BiosVersion
        {
            get { return _aboutModel.BiosVersion; }
        }
        public string EcVersion
        {
            get { return _aboutModel.EcVersion; }
        }
        /// <summary>
        /// Not bound by the view. It reads and writes the number kept on the main view model, not
        /// the model, and setting it raises no change for the EcVersion text.
        /// </summary>
        internal UInt16 EcVersionRaw
        {
            get { return _mwvm.EcVersion; }
            // After storing the value, the Misc page visibility is recomputed, because it may
            // depend on the EC version.
            set { _mwvm.EcVersion = value; _mwvm.UpdateMiscVisibility(); }
        }
        public string MotherboardVersion
        {
            get { return _aboutModel.MotherboardVersion; }
        }
        public string ProcessorType
        {
            get { return _aboutModel.ProcessorType; }
        }
        public string SsdModel
        {
            get { return _aboutModel.SsdModel; }
        }
        public string SsdCapacity
        {
            get { return _aboutModel.SsdCapacity; }
        }
        #endregion

        #region Cellular/Imei
        public string CellType
        {
            get { return _aboutModel.CellType; }
        }
        public string Imei
        {
            get { return _aboutModel.Imei; }
        }
        public Visibility ImeiVisibility
        {
            get { return _aboutModel.ImeiVisibility; }
        }

        /// <summary>
        /// Refreshes the three cellular values together, so the type, the number and its visibility
        /// stay consistent on screen.
        /// </summary>
        public void UpdateAboutCellularItems()
        {
            OnPropertyChanged("CellType");
            OnPropertyChanged("Imei");
            OnPropertyChanged("ImeiVisibility");
        }
        #endregion

        #region Barcode
        public string BarcodeType
        {
            get { return _aboutModel.BarcodeType; }
        }

        public string ExpansionId
        {
            get { return _aboutModel.ExpansionId; }
        }

        /// <summary>
        /// Only BarcodeType is re-announced; ExpansionId keeps the value the view first read until
        /// something else raises a change for it.
        /// </summary>
        public void UpdateBarcodeText()
        {
            OnPropertyChanged("BarcodeType");
        }
        #endregion

        #region USB-C Charger
        /// <summary>
        /// The colour and weight properties below let the view style the voltage and wattage text
        /// from values the model decides.
        /// </summary>
        public Visibility UsbcChargerVisibility
        {
            get { return _aboutModel.UsbcChargerVisibility; }
        }

        public string UsbcChargerVolts
        {
            get { return _aboutModel.UsbcChargerVolts; }
        }

        public Brush UsbcChargerVoltsColor
        {
            get { return _aboutModel.UsbcChargerVoltsColor; }
        }

        public FontWeight UsbcChargerVoltsWeight
        {
            get { return _aboutModel.UsbcChargerVoltsWeight; }
        }

        public string UsbcChargerWatts
        {
            get { return _aboutModel.UsbcChargerWatts; }
        }

        public Brush UsbcChargerWattsColor
        {
            get { return _aboutModel.UsbcChargerWattsColor; }
        }

        public FontWeight UsbcChargerWattsWeight
        {
            get { return _aboutModel.UsbcChargerWattsWeight; }
        }

        public Visibility UsbcChargerRequirementVisibility
        {
            get { return _aboutModel.UsbcChargerRequirementVisibility; }
        }

        /// <summary>
        /// All eight charger properties are raised at once so visibility, text and styling redraw
        /// as one state rather than mixing old and new values.
        /// </summary>
        public void UpdateUsbcCharger()
        {
            OnPropertyChanged("UsbcChargerVisibility");
            OnPropertyChanged("UsbcChargerVolts");
            OnPropertyChanged("UsbcChargerVoltsColor");
            OnPropertyChanged("UsbcChargerVoltsWeight");
            OnPropertyChanged("UsbcChargerWatts");
            OnPropertyChanged("UsbcChargerWattsColor");
            OnPropertyChanged("UsbcChargerWattsWeight");
            OnPropertyChanged("UsbcChargerRequirementVisibility");
        }
        #endregion

        #region Batteries
        public string Battery1Status
        {
            get { return _aboutModel.Battery1Status; }
        }

        public string Battery1LearnMore
        {
            get { return _aboutModel.Battery1LearnMore; }
        }

        public string Battery2Status
        {
            get { return _aboutModel.Battery2Status; }
        }

        public string Battery2LearnMore
        {
            get { return _aboutModel.Battery2LearnMore; }
        }

        /// <summary>
        /// Both batteries' status and learn-more text are refreshed together, even if only one
        /// changed.
        /// </summary>
        public void UpdateBatteryStatus()
        {
            OnPropertyChanged("Battery1Status");
            OnPropertyChanged("Battery2Status");
            OnPropertyChanged("Battery1LearnMore");
            OnPropertyChanged("Battery2LearnMore");
        }

        /// <summary>
        /// The command parameter x is ignored; clicking only asks the main view model to show
        /// battery information.
        /// </summary>
        public ICommand BatteryLearnMoreClicked
        {
            get { return _batteryLearnMoreClicked ?? (_batteryLearnMoreClicked = new RelayCommand(x => { _mwvm.BatteryLearnMore(); })); }
        }

        /// <summary>
        /// Navigation is delegated to the main view model, which owns page switching; the parameter
        /// is ignored.
        /// </summary>
        public ICommand RegulatoryButtonClicked
        {
            get { return _regulatoryButtonClicked ?? (_regulatoryButtonClicked = new RelayCommand(x => { _mwvm.GoToRegulatoryPage(); })); }
        }
        #endregion

        #region UI Strings
        // Strings
        public string StringAboutSerialNumberLabel
        {
            // Each label is translated on every read with no caching. This class never raises
            // PropertyChanged for these names, so a language change shows only when the binding
            // reads again.
            get { return Translations.Translate(Translations.StringAboutSerialNumberLabel); }
        }

        public string StringAboutModelNumberLabel
        {
            get { return Translations.Translate(Translations.StringAboutModelNumberLabel); }
        }

        public string StringAboutUuidLabel
        {
            get { return Translations.Translate(Translations.StringAboutUuidLabel); }
        }

        public string StringAboutOriginalOsVersion
        {
            get { return Translations.Translate(Translations.StringAboutOriginalOsVersion); }
        }

        public string StringAboutPatchOsVersion
        {
            get { return Translations.Translate(Translations.StringAboutPatchOsVersion); }
        }

        public string StringAboutBiosProductNameLabel
        {
            get { return Translations.Translate(Translations.StringAboutBiosProductNameLabel); }
        }

        public string StringAboutBiosVersionLabel
        {
            get { return Translations.Translate(Translations.StringAboutBiosVersionLabel); }
        }

        public string StringAboutECLabel
        {
            get { return Translations.Translate(Translations.StringAboutECLabel); }
        }

        public string StringAboutMotherboardVersionLabel
        {
            get { return Translations.Translate(Translations.StringAboutMotherboardVersionLabel); }
        }

        public string StringAboutProcessorType
        {
            get { return Translations.Translate(Translations.StringAboutProcessorType); }
        }

        public string StringAboutSsdModel
        {
            get { return Translations.Translate(Translations.StringAboutSsdModel); }
        }

        public string StringAboutSsdCapacity
        {
            get { return Translations.Translate(Translations.StringAboutSsdCapacity); }
        }

        public string StringAboutCellTypeLabel
        {
            get { return Translations.Translate(Translations.StringAboutCellTypeLabel); }
        }

        public string StringAboutImeiLabel
        {
            get { return Translations.Translate(Translations.StringAboutImeiLabel); }
        }

        public string StringAboutBarcodeTypeLabel
        {
            get { return Translations.Translate(Translations.StringAboutBarcodeTypeLabel); }
        }
        public string StringAboutExpansionIdLabel
        {
            get { return Translations.Translate(Translations.StringAboutExpansionIdLabel); }
        }

        public string StringAboutUsbcChargerLabel
        {
            get { return Translations.Translate(Translations.StringAboutUsbcChargerLabel); }
        }

        public string StringAboutUsbcChargerRequirementMPro
        {
            get { return Translations.Translate(Translations.StringAboutUsbcChargerRequirementMPro); }
        }

        public string StringAboutBattery1StatusLabel
        {
            get { return Translations.Translate(Translations.StringAboutBattery1StatusLabel); }
        }

        public string StringAboutBattery2StatusLabel
        {
            get { return Translations.Translate(Translations.StringAboutBattery2StatusLabel); }
        }

        public string StringRegulatory
        {
            // Text for the regulatory button, translated the same way as the labels above.
            get { return Translations.Translate(Translations.StringRegulatory); }
        }

        #endregion
    }
}
