/*
 * Maps hardware flags from a RegulatoryModel to the visibility of regulatory sections, so only the
 * markings that match the detected modules are shown. The model is built once in the constructor
 * and this class raises no change notices. Each visibility is computed from the model's flags
 * whenever a binding evaluates it.
 */
using System.Windows;

namespace ST1AppDeviceSettings.ViewModels
{
    public class RegulatoryViewModel : ViewModelBase
    {
        /// <summary>
        /// Internal rather than private, so other code in the assembly can read the same model's
        /// flags.
        /// </summary>
        internal readonly Models.RegulatoryModel _regulatoryModel;

        public RegulatoryViewModel()
        {
            _regulatoryModel = new Models.RegulatoryModel();
        }
        public Visibility FccIcVisibility
        {
            get
            {
                // Shown by default; only a set ContainsQuectelCellModule flag collapses this
                // section.
                if (_regulatoryModel.ContainsQuectelCellModule == false)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        public Visibility CeUkcaWeeeRcmVisibility
        {
            get
            {
                // Same pattern as FccIcVisibility, keyed on ContainsSierraCellModule: shown unless
                // that flag is set.
                if (_regulatoryModel.ContainsSierraCellModule == false)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        public Visibility WifiBtModuleInfoVisibility
        {
            get
            {
                // The ContainsQuectelCellModule check comes first and wins: with it set, the
                // section stays collapsed even when the WiFi or BT flags are true. Otherwise the
                // section shows when at least one of those two flags is set.
                if (_regulatoryModel.ContainsQuectelCellModule)
                {
                    return Visibility.Collapsed;
                }
                else if (_regulatoryModel.ContainsWiFiModule == false && _regulatoryModel.ContainsBtModule == false)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }
        
        
        public Visibility SierraModuleInfoVisibility
        {
            get
            {
                // Exact opposite of CeUkcaWeeeRcmVisibility, so exactly one of those two sections
                // is visible.
                if (_regulatoryModel.ContainsSierraCellModule)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Labels are looked up through Translations on every read and are not cached.
        /// </summary>
        public string StringRegulatoryICHVIN { get { return Translations.Translate(Translations.StringRegulatoryICHVIN); } }
        public string StringRegulatoryFCCStatment { get { return Translations.Translate(Translations.StringRegulatoryFCCStatment); } }
        public string StringRegulatoryICMarking { get { return Translations.Translate(Translations.StringRegulatoryICMarking); } }
        public string StringRegulatoryWiFiBT { get { return Translations.Translate(Translations.StringRegulatoryWiFiBT); } }
        public string StringRegulatoryWiFIBTModule { get { return Translations.Translate(Translations.StringRegulatoryWiFIBTModule); } }
        public string StringRegulatoryWiFiBTFCCID { get { return Translations.Translate(Translations.StringRegulatoryWiFiBTFCCID); } }
        public string StringRegulatoryWiFiBTIC { get { return Translations.Translate(Translations.StringRegulatoryWiFiBTIC); } }
        public string StringRegulatoryCellular { get { return Translations.Translate(Translations.StringRegulatoryCellular); } }
        public string StringRegulatoryEM7411Module { get { return Translations.Translate(Translations.StringRegulatoryEM7411Module); } }
        public string StringRegulatoryEM7411FCCID { get { return Translations.Translate(Translations.StringRegulatoryEM7411FCCID); } }
        public string StringRegulatoryEM7411IC { get { return Translations.Translate(Translations.StringRegulatoryEM7411IC); } }
    }
}
