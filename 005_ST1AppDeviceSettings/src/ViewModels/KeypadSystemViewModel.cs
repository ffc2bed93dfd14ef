/*
 * Maps the system-wide keypad settings in KeypadSystemSettingsModel to a brightness drop-down and
 * eight programmable-button drop-downs. Brightness is stored as one of five raw levels and shown
 * as a percentage string, and the selected-item property converts in both directions. Button
 * assignments are stored one higher than the list index the view uses. Every setter writes
 * straight to the model and shows an error box when the save fails, and UpdateUI re-raises all
 * nine properties.
 */
using System;
using System.Windows;
using ST1AppDeviceSettings.Models;

namespace ST1AppDeviceSettings.ViewModels
{
    public class KeypadSystemViewModel : ViewModelBase
    {
        /// <summary>
        /// Every brightness call on this model passes true; the per-user page makes the same calls
        /// with false.
        /// </summary>
        private readonly KeypadSystemSettingsModel keypadModel;
        public KeypadSystemViewModel()
        {
            keypadModel = new KeypadSystemSettingsModel();
        }

        public String[] KeypadBrightnessListSystem
        {
            get
            {
                return (keypadModel.KeypadBrightnessListSystem);
            }
        }

        /// <summary>
        /// Converts the raw level to a label: 0, 16, 64, 143 and 255 become 0%, 25%, 50%, 75% and
        /// 100%. Any other stored level shows as an empty string.
        /// </summary>
        public String KeypadBrightnessSelectedItem
        {
            get
            {
                int value = keypadModel.GetKeypadBrightness(true);
                switch (value)
                {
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

            // Does the reverse of the getter. Any unrecognized string, including null, falls to
            // the default and stores 64, which then reads back as 50%.
            set
            {
                bool bOk;
                switch (value)
                {
                    case "0%":
                        bOk = keypadModel.SetKeypadBrightness(true, 0);
                        break;
                    case "25%":
                        bOk = keypadModel.SetKeypadBrightness(true, 16);
                        break;
                    case "50%":
                        bOk = keypadModel.SetKeypadBrightness(true, 64);
                        break;
                    case "75%":
                        bOk = keypadModel.SetKeypadBrightness(true, 143);
                        break;
                    case "100%":
                        bOk = keypadModel.SetKeypadBrightness(true, 255);
                        break;
                    default:
                        bOk = keypadModel.SetKeypadBrightness(true, 64);
                        break;
                }
                // A failed save only shows a message. No change is raised here, so the control
                // keeps the chosen label until UpdateUI makes it read the model again.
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
                return (keypadModel.ProgrammableButtonListSystem);
            }
        }

        /// <summary>
        /// The model numbers assignments from 1, while list indexes start at 0. For example, a
        /// stored 3 shows as index 2, and choosing index 2 saves 3. The other seven buttons repeat
        /// this with their own button number.
        /// </summary>
        public int SystemP1Index
        {
            get
            {
                return (keypadModel.GetProgButtonIndex(1)-1);
            }
            set
            {
                SaveButtonConfig(1, value + 1);
            }
        }

        public int SystemP2Index
        {
            get
            {
                return (keypadModel.GetProgButtonIndex(2) - 1);
            }
            set
            {
                SaveButtonConfig(2, value + 1);
            }
        }

        public int SystemP3Index
        {
            get
            {
                return (keypadModel.GetProgButtonIndex(3) - 1);
            }
            set
            {
                SaveButtonConfig(3, value + 1);
            }
        }

        public int SystemP4Index
        {
            get
            {
                return (keypadModel.GetProgButtonIndex(4) - 1);
            }
            set
            {
                SaveButtonConfig(4, value + 1);
            }
        }

                public int SystemP5Index
        {
            get
            {
                return (keypadModel.GetProgButtonIndex(5) - 1);
            }
            set
            {
                SaveButtonConfig(5, value + 1);
            }
        }

        public int SystemP6Index
        {
            get
            {
                return (keypadModel.GetProgButtonIndex(6) - 1);
            }
            set
            {
                SaveButtonConfig(6, value + 1);
            }
        }

        public int SystemP7Index
        {
            get
            {
                return (keypadModel.GetProgButtonIndex(7) - 1);
            }
            set
            {
                SaveButtonConfig(7, value + 1);
            }
        }

        public int SystemP8Index
        {
            get
            {
                return (keypadModel.GetProgButtonIndex(8) - 1);
            }
            set
            {
                SaveButtonConfig(8, value + 1);
            }
        }

        /// <summary>
        /// All eight setters share this save path. pButton is the button number from 1 to 8, and
        /// index has already been converted to the model's numbering.
        /// </summary>
        private void SaveButtonConfig(int pButton, int index)
        {
            if(!keypadModel.SetProgButtonIndex(pButton, index))
            {
                MessageBox.Show(Translations.Translate(Translations.StringErrorSavingChanges));
            }
        }

        /// <summary>
        /// The names SystemP1Index to SystemP8Index are built from the loop counter, so renaming
        /// any of those properties silently stops it from being refreshed.
        /// </summary>
        public void UpdateUI()
        {
            OnPropertyChanged("KeypadBrightnessSelectedItem");
            for (int i = 1; i <= 8; i++)
            {
                OnPropertyChanged("SystemP" + i.ToString() + "Index");
            }
        }

        #region Translated Strings

        /// <summary>
        /// Each label is translated on every read.
        /// </summary>
        public String StringKeypadSystemSettingsDescription
        {
            get { return (Translations.Translate(Translations.StringKeypadSystemSettingsDescription)); }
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
