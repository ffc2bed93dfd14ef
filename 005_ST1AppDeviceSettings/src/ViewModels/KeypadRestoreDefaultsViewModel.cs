/*
 * Backs the keypad restore-defaults page. Two commands reset keypad settings through
 * KeypadRestoreDefaultsModel: one passes true for all users and the other passes false for
 * per-user settings. Two enabled properties ask the same model whether each group is already at
 * its defaults. After a restore, a command shows an error if saving failed, has
 * MainWindowViewModel refresh the matching keypad page and re-raises its own button state.
 * UpdateUI re-raises both states for use after settings change elsewhere.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ST1AppDeviceSettings.Models;

namespace ST1AppDeviceSettings.ViewModels
{
    public class KeypadRestoreDefaultsViewModel : ViewModelBase
    {
        /// <summary>
        /// The parent view model, used here only to refresh the all-users or per-user keypad page
        /// after a restore.
        /// </summary>
        internal MainWindowViewModel _mwvm;

        internal readonly KeypadRestoreDefaultsModel keypadModel;

        public KeypadRestoreDefaultsViewModel(MainWindowViewModel mwvm)
        {
            _mwvm = mwvm;

            keypadModel = new KeypadRestoreDefaultsModel();
        }

        public void UpdateUI()
        {
            OnPropertyChanged("RestoreAllUsersButtonEnabled");
            OnPropertyChanged("RestorePerUserButtonEnabled");
        }

        #region RestoreDefaultsButton
        /// <summary>
        /// Enabled only while the all-users settings differ from their defaults. Passing true
        /// selects the all-users group, and the per-user property below passes false.
        /// </summary>
        public bool RestoreAllUsersButtonEnabled
        {
            get 
            { 
                return (!keypadModel.AreAllSettingsAtDefault(true)); 
            }
        }

        public bool RestorePerUserButtonEnabled
        {
            get 
            { 
                return (!keypadModel.AreAllSettingsAtDefault(false)); 
            }
        }

        internal ICommand _keypadRestoreAllUsersSettings;

        public ICommand KeypadRestoreAllUsersSettings
        {
            get
            {
                return _keypadRestoreAllUsersSettings ?? (_keypadRestoreAllUsersSettings = new RelayCommand(
                    x =>
                    {
                        // The page refresh and the button update run even when SetDefaults fails,
                        // so the page shows whatever state the model holds either way.
                        bool bresult = keypadModel.SetDefaults(true);
                        if (bresult == false)
                        {
                            MessageBox.Show(Translations.Translate(Translations.StringErrorSavingChanges));
                        }
                        _mwvm.UpdateKeypadAllUsersUi();
                        OnPropertyChanged("RestoreAllUsersButtonEnabled");
                    }
                    ));
            }
        }

         internal ICommand _keypadRestorePerUsersSettings;

        public ICommand KeypadRestorePerUsersSettings
        {
            get
            {
                // Mirrors the all-users command: it passes false, refreshes the per-user page and
                // re-raises only the per-user button state.
                return _keypadRestorePerUsersSettings ?? (_keypadRestorePerUsersSettings = new RelayCommand(
                    x =>
                    {
                        bool bresult = keypadModel.SetDefaults(false);
                        if (bresult == false)
                        {
                            MessageBox.Show(Translations.Translate(Translations.StringErrorSavingChanges));
                        }
                        _mwvm.UpdateKeypadPerUsersUi();
                        OnPropertyChanged("RestorePerUserButtonEnabled");
                    }
                    ));
            }
        }

        #endregion

        #region Translated Strings

        public String StringKeypadRestoreDefaultsDescription
        {
            get { return (Translations.Translate(Translations.StringKeypadRestoreDefaultsDescription)); }
        }

        public String StringKeypadRestoreAllUserDefaults
        {
            get { return (Translations.Translate(Translations.StringKeypadRestoreAllUserDefaults)); }
        }

        public String StringRestoreDefaults
        {
            get { return (Translations.Translate(Translations.StringRestoreDefaults)); }
        }

        public String StringKeypadRestorePerUserDefaults
        {
            get { return (Translations.Translate(Translations.StringKeypadRestorePerUserDefaults)); }
        }

        #endregion
    }
}
