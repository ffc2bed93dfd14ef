/*
 * Maps the per-user keypad settings in KeypadUserSettingsModel to a brightness drop-down and eight
 * programmable-button drop-downs, in the same way as the system page with two differences.
 * Brightness has a sixth value, level -1, shown as the translated use-all-users text, and any
 * label other than the five percentages saves -1. Button assignments pass between model and view
 * unchanged. Setters save at once and show an error on failure, and UpdateUI re-raises all nine
 * properties.
 */
using System;
using System.Windows;
using ST1AppDeviceSettings.Models;

namespace ST1AppDeviceSettings.ViewModels
{
    public class KeypadUserViewModel : ViewModelBase
    {
        /// <summary>
        /// Every brightness call on this model passes false, where the system page passes true.
        /// </summary>
        private readonly KeypadUserSettingsModel keypadModel;
        public KeypadUserViewModel()
        {
            keypadModel = new KeypadUserSettingsModel();
        }

        public String[] KeypadBrightnessListUser
        {
            get
            {
                return (keypadModel.KeypadBrightnessListUser);
            }
        }

        /// <summary>
        /// For example, a stored 255 shows as 100%, a stored -1 shows as the translated all-users
        /// text, and any level outside the six cases shows as an empty string.
        /// </summary>
        public String KeypadBrightnessSelectedItem
        {
            get
            {
                int value = keypadModel.GetKeypadBrightness(false);
                switch (value)
                {
                    case -1:
                        return (Translations.Translate(Translations.StringKeypadOptions_UseAllUsersSetting));
                    case 0:
                        return ("0%");
                    case 16:
                        return ("25%");
                    case 64:
                        return ("50%");
                    case 143:
                        return ("75%");
                    case 255:
                        return ("100%");
                    default:
                        return ("");
                }
            }

            // Every label except the five percentages falls to the default and saves -1, including
            // the translated all-users text and null. That lets the all-users entry be saved
            // without matching its translated text.
            set
            {
                bool bOk;
                switch (value)
                {
                    case "0%":
                        bOk = keypadModel.SetKeypadBrightness(false, 0);
                        break;
                    case "25%":
                        bOk = keypadModel.SetKeypadBrightness(false, 16);
                        break;
                    case "50%":
                        bOk = keypadModel.SetKeypadBrightness(false, 64);
                        break;
                    case "75%":
                        bOk = keypadModel.SetKeypadBrightness(false, 143);
                        break;
                    case "100%":
                        bOk = keypadModel.SetKeypadBrightness(false, 255);
                        break;
                    default:
                        bOk = keypadModel.SetKeypadBrightness(false, -1);
                        break;
                }
                // A failed save only shows a message and raises no change; UpdateUI is what makes
                // the control read the model again.
                if (!bOk)
                {
                    MessageBox.Show(Translations.Translate(Translations.StringErrorSavingChanges));
                }

            }            
        }

        public String[] ProgrammableButtonList
        {
            get
            {
                return (keypadModel.ProgrammableButtonListUser);
            }
        }

        /// <summary>
        /// Unlike the system page, the index is used as-is in both directions: list index 0 reads
        /// and saves as 0. The other seven buttons follow the same pattern.
        /// </summary>
        public int UserP1Index
        {
            get
            {
                return (keypadModel.GetProgButtonIndex(1));
            }
            set
            {
                SaveButtonConfig(1, value);
            }
        }

        public int UserP2Index
        {
            get
            {
                return (keypadModel.GetProgButtonIndex(2));
            }
            set
            {
                SaveButtonConfig(2, value);
            }
        }

        public int UserP3Index
        {
            get
            {
                return (keypadModel.GetProgButtonIndex(3));
            }
            set
            {
                SaveButtonConfig(3, value);
            }
        }

        public int UserP4Index
        {
            get
            {
                return (keypadModel.GetProgButtonIndex(4));
            }
            set
            {
                SaveButtonConfig(4, value);
            }
        }

        public int UserP5Index
        {
            get
            {
                return (keypadModel.GetProgButtonIndex(5));
            }
            set
            {
                SaveButtonConfig(5, value);
            }
        }

        public int UserP6Index
        {
            get
            {
                return (keypadModel.GetProgButtonIndex(6));
            }
            set
            {
                SaveButtonConfig(6, value);
            }
        }

        public int UserP7Index
        {
            get
            {
                return (keypadModel.GetProgButtonIndex(7));
            }
            set
            {
                SaveButtonConfig(7, value);
            }
        }

        public int UserP8Index
        {
            get
            {
                return (keypadModel.GetProgButtonIndex(8));
            }
            set
            {
                SaveButtonConfig(8, value);
            }
        }

        /// <summary>
        /// The eight setters share this save path. It reports failure only, and the refresh is left
        /// to UpdateUI.
        /// </summary>
        private void SaveButtonConfig(int pButton, int index)
        {
            if(!keypadModel.SetProgButtonIndex(pButton, index))
            {
                MessageBox.Show(Translations.Translate(Translations.StringErrorSavingChanges));
            }
        }

        /// <summary>
        /// The names UserP1Index to UserP8Index are built from the loop counter, so renaming any of
        /// those properties silently stops it from being refreshed.
        /// </summary>
        public void UpdateUI()
        {
            OnPropertyChanged("KeypadBrightnessSelectedItem");
            for (int i = 1; i <= 8; i++)
            {
                OnPropertyChanged("UserP" + i.ToString() + "Index");
            }
        }

        #region Translated Strings

        /// <summary>
        /// Each label is translated on every read.
        /// </summary>
        public String StringKeypadUserSettingsDescription
        {
            get { return (Translations.Translate(Translations.StringKeypadUserSettingsDescription)); }
        }

        public String StringKeypadBrightness
        {
            get { return (Translations.Translate(Translations.StringKeypadBrightness)); }
        }

        public String StringKeypadP1
        {
            get { return (Translations.Translate(Translations.StringKeypadP1)); }
        }

        public String StringKeypadP2
        {
            get { return (Translations.Translate(Translations.StringKeypadP2)); }
        }

        public String StringKeypadP3
        {
            get { return (Translations.Translate(Translations.StringKeypadP3)); }
        }

        public String StringKeypadP4
        {
            get { return (Translations.Translate(Translations.StringKeypadP4)); }
        }

        public String StringKeypadP5
        {
            get { return (Translations.Translate(Translations.StringKeypadP5)); }
        }

        public String StringKeypadP6
        {
            get { return (Translations.Translate(Translations.StringKeypadP6)); }
        }

        public String StringKeypadP7
        {
            get { return (Translations.Translate(Translations.StringKeypadP7)); }
        }

        public String StringKeypadP8
        {
            get { return (Translations.Translate(Translations.StringKeypadP8)); }
        }
        #endregion
    }
}
