/*
 * Drives the keypad landing page, which holds no keypad state of its own. Three commands, each
 * created on first read and then cached, hand navigation to MainWindowViewModel's system, user and
 * restore-defaults page methods. The remaining properties supply translated labels and
 * descriptions.
 */
using ST1AppDeviceSettings.Models;
using System;
using System.Windows.Input;

namespace ST1AppDeviceSettings.ViewModels
{
    public class KeypadViewModel : ViewModelBase
    {
        /// <summary>
        /// The parent view model that owns page navigation; every command here delegates to it.
        /// </summary>
        internal MainWindowViewModel _mwvm;

        public KeypadViewModel(MainWindowViewModel mwvm)
        {
            _mwvm = mwvm;
        }

        #region Next Page Buttons

        private ICommand _keypadSystemButtonClicked;

        /// <summary>
        /// Lazy creation keeps one RelayCommand per button, so repeated binding reads return the
        /// same instance. The command parameter is ignored.
        /// </summary>
        public ICommand KeypadSystemButtonClicked
        {
            get
            {
                return _keypadSystemButtonClicked ?? (_keypadSystemButtonClicked = new RelayCommand(
                    x =>
                    {
                        _mwvm.GoToKeypadSystemPage();
                    }
                    ));
            }
        }

        private ICommand _keypadUserButtonClicked;

        public ICommand KeypadUserButtonClicked
        {
            get
            {
                return _keypadUserButtonClicked ?? (_keypadUserButtonClicked = new RelayCommand(
                    x =>
                    {
                        _mwvm.GoToKeypadUserPage();
                    }
                    ));
            }
        }

        private ICommand _keypadRestoreDefaultsClicked;

        public ICommand KeypadRestoreDefaultsClicked
        {
            get
            {
                return _keypadRestoreDefaultsClicked ?? (_keypadRestoreDefaultsClicked = new RelayCommand(
                    x =>
                    {
                        _mwvm.GoToKeypadRestoreDefaultsPage();
                    }
                    ));
            }
        }

        #endregion

        #region Translated Strings

        /// <summary>
        /// Each label is looked up through Translations.Translate on every read rather than cached.
        /// </summary>
        public String StringKeypadSystemSettings
        {
            get { return (Translations.Translate(Translations.StringKeypadSystemSettings)); }
        }

        public String StringKeypadSystemSettingsDescription
        {
            get { return (Translations.Translate(Translations.StringKeypadSystemSettingsDescription)); }
        }

        public String StringKeypadUserSettings
        {
            get { return (Translations.Translate(Translations.StringKeypadUserSettings)); }
        }

        public String StringKeypadUserSettingsDescription
        {
            get { return (Translations.Translate(Translations.StringKeypadUserSettingsDescription)); }
        }


        public String StringRestoreDefaults
        {
            get { return (Translations.Translate(Translations.StringRestoreDefaults)); }
        }

        #endregion
    }
}
