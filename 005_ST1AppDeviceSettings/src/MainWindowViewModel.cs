using System;
using System.Diagnostics;
using System.Windows;
using ST1AppDeviceSettings.Models;
using ST1AppDeviceSettings.ViewModels;
using ST1AppDeviceSettings.Views;

namespace ST1AppDeviceSettings
{
    /// <summary>
    /// Builds every page, chooses the page to show first from the command line and moves between
    /// pages. The main window shows the page in SelectedPage; the Regulatory and keypad sub-pages
    /// are reached only through navigation.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// The same page the diagnostic app opens for a battery with reduced capacity.
        /// </summary>
        internal const string BATTERY_LEARN_MORE_URL = "https://vendor.example/batteryMesaPro";

        internal readonly About AboutView;
        internal readonly Regulatory RegulatoryView;
        internal readonly Keypad KeypadView;
        internal readonly KeypadSystem KeypadSystemView;
        internal readonly KeypadUser KeypadUserView;
        internal readonly KeypadRestoreDefaults KeypadRestoreDefaultsView;
        internal readonly Touchscreen TouchscreenView;
        internal readonly Rs232 Rs232View;
        internal readonly Gnss GnssView;
        internal readonly Misc MiscView;
        internal readonly Update UpdateView;

        /// <summary>
        /// args is the whole command line; Misc, Touchscreen and Update each look for their own
        /// switches in it. Must be made after the main window exists, because -battery minimizes it.
        /// </summary>
        public MainWindowViewModel(string args)
        {
            AboutView = new About(this);
            RegulatoryView = new Regulatory();
            KeypadView = new Keypad(this);
            KeypadSystemView = new KeypadSystem();
            KeypadUserView = new KeypadUser();
            KeypadRestoreDefaultsView = new KeypadRestoreDefaults(this);
            TouchscreenView = new Touchscreen(args);
            Rs232View = new Rs232(this);
            GnssView = new Gnss();
            MiscView = new Misc(this, args);
            // The update page refreshes the About and Touchscreen pages after an update.
            UpdateView = new Update(args, AboutView, TouchscreenView);

            if (args.Contains(UpdateModel.RESTART_FOR_UPDATES) || args.Contains(UpdateModel.RESTART_TO_UPDATE_PAGE) ||
                args.Contains(UpdateModel.RESTART_SET_CHECK_FOR_UPDATES_ON) || args.Contains(UpdateModel.RESTART_SET_CHECK_FOR_UPDATES_OFF))
            {
                _selectedPage = UpdateView;
            }
            else if (args.Contains(MiscModel.PREP_BATTERIES) || args.Contains(MiscModel.PREP_BATTERIES_MFG))
            {
                _selectedPage = MiscView;
            }
            else
            {
                _selectedPage = AboutView;
            }
        }

        /// <summary>
        /// Lets each page stop its threads and release its drivers.
        /// </summary>
        internal void Closing()
        {
            AboutView.Closing();
            Rs232View.Closing();
            MiscView.Closing();
        }

        #region Navigation

        private object _selectedPage;

        /// <summary>
        /// The page view shown; the tab control selects the tab whose content it is.
        /// </summary>
        public object SelectedPage
        {
            get { return _selectedPage; }
            set
            {
                _selectedPage = value;
                OnPropertyChanged(nameof(SelectedPage));
            }
        }

        internal void GoToRegulatoryPage()
        {
            SelectedPage = RegulatoryView;
        }

        internal void GoToKeypadSystemPage()
        {
            SelectedPage = KeypadSystemView;
        }

        internal void GoToKeypadUserPage()
        {
            SelectedPage = KeypadUserView;
        }

        /// <summary>
        /// The restore buttons depend on settings changed on the other keypad pages, so they are
        /// read again each time the page is shown.
        /// </summary>
        internal void GoToKeypadRestoreDefaultsPage()
        {
            KeypadRestoreDefaultsView.UpdateUI();
            SelectedPage = KeypadRestoreDefaultsView;
        }

        internal void UpdateKeypadAllUsersUi()
        {
            KeypadSystemView.UpdateUI();
        }

        internal void UpdateKeypadPerUsersUi()
        {
            KeypadUserView.UpdateUI();
        }

        internal void BatteryLearnMore()
        {
            Process.Start(BATTERY_LEARN_MORE_URL);
        }

        #endregion

        #region Page Visibility

        /// <summary>
        /// Raw EC version, stored by the About page when it reads it; 0 until then.
        /// </summary>
        internal UInt16 EcVersion { get; set; }

        /// <summary>
        /// The Misc page drives the EC, so it is shown once the EC has reported its version.
        /// </summary>
        public Visibility MiscVisibility
        {
            get { return (EcVersion != 0) ? Visibility.Visible : Visibility.Collapsed; }
        }

        internal void UpdateMiscVisibility()
        {
            OnPropertyChanged(nameof(MiscVisibility));
        }

        public Visibility Rs232Visibility
        {
            get { return Rs232View.rvm.RS232page; }
        }

        /// <summary>
        /// Called from the serial port page's polling thread.
        /// </summary>
        internal void UpdateRs232Visibility()
        {
            OnPropertyChanged(nameof(Rs232Visibility));
        }

        #endregion

        #region UI Strings

        public string StringTitle { get { return Translations.Translate(Translations.StringTitle); } }
        public string StringAbout { get { return Translations.Translate(Translations.StringAbout); } }
        public string StringKeypad { get { return Translations.Translate(Translations.StringKeypad); } }
        public string StringTouchscreen { get { return Translations.Translate(Translations.StringTouchscreen); } }
        public string StringRs232 { get { return Translations.Translate(Translations.StringRs232); } }
        public string StringGnss { get { return Translations.Translate(Translations.StringGnss); } }
        public string StringMisc { get { return Translations.Translate(Translations.StringMisc); } }
        public string StringUpdate { get { return Translations.Translate(Translations.StringUpdate); } }

        #endregion
    }
}
