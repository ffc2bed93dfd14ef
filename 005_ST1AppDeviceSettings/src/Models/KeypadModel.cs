/*
 * Stores the keypad backlight brightness and the actions of programmable buttons P1 to P8 as
 * registry values in two scopes, an all-users key and a per-user key, both under the current
 * user's hive. A button's combobox index is turned into its three bytes through the
 * ProgBttnOptions.progBttnOptions table and saved as a binary value; reading looks the bytes up in
 * the same table to get the index back. In the per-user scope, a missing value reads as "not set":
 * -1 for brightness and 0 for a button, and both match the leading "use all-users setting" entry
 * of the per-user lists. SetDefaults and AreAllSettingsAtDefault apply the same DefaultSettings
 * values for one scope across the brightness and all eight buttons. The class keeps no state;
 * every call opens and closes its own registry key.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace ST1AppDeviceSettings.Models
{
    /// <summary>
    /// This is one programmable-button action stored as the 3-byte registry value: function, then
    /// the two descriptor bytes, in that order. Equality for ContainsValue is field-by-field.
    /// The first descriptor byte takes a consumer usage or a keyboard modifier, the second a key's
    /// HID code or a helper action; an omitted byte is 0.
    /// </summary>
    struct ProgrammableButtonOption
    {
        /// <summary>
        /// GetProgButtonIndex fills an unassigned local of this type field by field instead; C#
        /// allows reading it once all three fields have been written.
        /// </summary>
        public ProgrammableButtonOption(byte fctn, byte rd0 = 0, byte hidCode = 0)
        {
            function = fctn;
            reportDescriptorInfo_0 = rd0;
            reportDescriptorInfo_1 = hidCode;
        }
        public byte function;
        public byte reportDescriptorInfo_0;
        public byte reportDescriptorInfo_1;
    }

    /// <summary>
    /// Stateless; each method opens the registry key it needs and closes it in a finally block,
    /// even when the method throws.
    /// </summary>
    class KeypadBaseModel
    {
        // Minimum and maximum values for P buttons supported by the hardware.
        private const int KEYPAD_P_MIN = 1;
        /// <summary>
        /// Bounds checked by both GetProgButtonIndex and SetProgButtonIndex; the number is appended
        /// to REG_KEYPAD_BUTTON_P to name the value.
        /// </summary>
        private const int KEYPAD_P_MAX = 8;

        // Registry paths and registry values
        private const string REG_KEYPAD_CONFIG_PATH_SYSTEM = @"SOFTWARE\DorneBex\KeypadSystem";
        private const string REG_KEYPAD_CONFIG_PATH_USER = @"SOFTWARE\DorneBex\KeypadUser";
        /// <summary>
        /// Prefix for per-button value names, for example button 3 becomes "Button_P3".
        /// </summary>
        private const string REG_KEYPAD_BUTTON_P = "Button_P";
        private const string REG_KEYPAD_BRIGHTNESS = "Brightness";

        /// <summary>
        /// 0x40 = 64, the same raw value as _50_PERC; returned for the all-users scope when no
        /// brightness is stored.
        /// </summary>
        private const int DEFAULT_BRIGHTNESS = 0x40;

        /// <summary>
        /// Raw registry values, all within 0 to 255 except NOT_SET; for example 75% is stored as
        /// 0x8F = 143. NOT_SET equals the -1 that GetKeypadBrightness returns for a missing
        /// per-user value.
        /// </summary>
        internal enum KEYPAD_BRIGHTNESS_VALUES
        {
            NOT_SET = -1,
            _0_PERC = 0x0,
            _25_PERC = 0x10,
            _50_PERC = 0x40,
            _75_PERC = 0x8F,
            _100_PERC = 0xFF
        }

        // Text for brightness comboboxes.  Note, although translatable,
        // do not change the order here; that will break things.
        internal string[] KeypadBrightnessListSystem =>
            new string[] { "0%", "25%", "50%", "75%", "100%" };

        /// <summary>
        /// The same five percentages as the all-users list behind a leading "use all-users setting"
        /// entry, so each percentage sits one position later, for example 0% at position 1.
        /// </summary>
        internal string[] KeypadBrightnessListUser =>
            new string[] { Translations.Translate(Translations.StringKeypadOptions_UseAllUsersSetting),
                "0%", "25%", "50%", "75%", "100%" };

        internal KeypadBaseModel()
        {
        }

        // Read the keypad brightness from the registry.
        internal int GetKeypadBrightness(bool bSystem)
        {
            // Default when the key or value is missing: 64 for the all-users scope, -1 for the
            // per-user scope, meaning there is no per-user override.
            int ret = bSystem ? DEFAULT_BRIGHTNESS : -1;

            RegistryKey key = null;

            try
            {
                // OpenSubKey opens the key read-only and returns null when it does not exist,
                // which leaves the default in place.
                key = Registry.CurrentUser.OpenSubKey(
                    bSystem ? REG_KEYPAD_CONFIG_PATH_SYSTEM : REG_KEYPAD_CONFIG_PATH_USER);
                if (key != null)
                {
                    var objBrightness = key.GetValue(REG_KEYPAD_BRIGHTNESS);
                    if (objBrightness != null)
                    {
                        // The cast expects a DWORD value; any other registry type makes it throw,
                        // and with no catch the exception reaches the caller after the finally
                        // block closes the key.
                        ret = (int)objBrightness;
                    }
                }
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }

            return ret;
        }

        // Store the desired brightness to the registry.
        internal bool SetKeypadBrightness(bool bSystem, int brightness)
        {
            RegistryKey key = null;

            try
            {
                // Open the key and set the registry value
                key = Registry.CurrentUser.CreateSubKey(bSystem ? REG_KEYPAD_CONFIG_PATH_SYSTEM : REG_KEYPAD_CONFIG_PATH_USER, true);

                // Only 0 to 255 is written; any other value, such as NOT_SET = -1, removes the
                // stored value, after which GetKeypadBrightness returns that scope's default.
                if (0 <= brightness && brightness <= 255)
                {
                    key.SetValue(REG_KEYPAD_BRIGHTNESS, brightness, RegistryValueKind.DWord);
                }
                else
                {   // If we get an invalid value, just delete the setting.
                    // Passing false means deleting an absent value is not an error.
                    key.DeleteValue(REG_KEYPAD_BRIGHTNESS, false);
                }
            }
            catch
            {
                // Any registry failure turns into false; the finally block still closes the key.
                return false;
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
            return true;
        }

        // Read the programmable button settings from the registry and determine the
        // combobox index for it.  If the setting is not found, then for all-users
        // settings, return the P# as the default.  For per-user settings, return 0 to
        // indicate there is no per-user setting, so use all-users.
        internal int GetProgButtonIndex(bool bSystem, int progButtonNum)
        {
            // Valid progButtonNum is 1-8.  If not found, return an error
            if (progButtonNum < KEYPAD_P_MIN || progButtonNum > KEYPAD_P_MAX)
            {
                // Out-of-range button numbers return -1, which matches no combobox entry.
                return -1;
            }

            byte[] value = null;
            ProgrammableButtonOption currentProgramInfo;

            RegistryKey key = null;

            try
            {
                key = Registry.CurrentUser.OpenSubKey(bSystem ? REG_KEYPAD_CONFIG_PATH_SYSTEM : REG_KEYPAD_CONFIG_PATH_USER);
                if (key != null)
                {
                    // Expects a binary value named like "Button_P5"; a value of another registry
                    // type makes the cast throw, and with no catch that exception reaches the
                    // caller.
                    value = (byte[])key.GetValue(REG_KEYPAD_BUTTON_P + progButtonNum.ToString());
                }
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }

            // If the setting isn't in the registry, return a default value
            if (value == null)
            {
                // With no stored value, the all-users scope uses the button number itself as its
                // index (P2 gives 2), and the per-user scope gives 0, the leading "use all-users
                // setting" entry.
                return bSystem ? progButtonNum : 0;
            }

            // Sanity check reg value was read correctly
            if (value.Length != 3)
            {
                // A binary value of the wrong length is treated as index 0 rather than parsed.
                return 0;
            }

            // Determine the array index from the registry value
            currentProgramInfo.function = value[0];
            currentProgramInfo.reportDescriptorInfo_0 = value[1];
            currentProgramInfo.reportDescriptorInfo_1 = value[2];

            // ContainsValue compares the struct's three bytes, and FirstOrDefault then returns the
            // key of the first entry in enumeration order with the same bytes, so entries with
            // identical bytes resolve to one index.
            if (ProgBttnOptions.progBttnOptions.ContainsValue(currentProgramInfo))
            {
                return ProgBttnOptions.progBttnOptions.FirstOrDefault(
                    x => x.Value.function == currentProgramInfo.function &&
                        x.Value.reportDescriptorInfo_0 == currentProgramInfo.reportDescriptorInfo_0 &&
                        x.Value.reportDescriptorInfo_1 == currentProgramInfo.reportDescriptorInfo_1
                    ).Key;
            }

            // Reached when the stored bytes match no table entry.
            return -1;  // shouldn't happen
        }

        // Store the combobox index to the registry
        internal bool SetProgButtonIndex(bool bSystem, int progButtonNum, int index)
        {
            // Valid progButtonNum is 1-8
            if (progButtonNum < KEYPAD_P_MIN || progButtonNum > KEYPAD_P_MAX || index < 0)
            {
                // Rejects bad button numbers and negative indexes before the registry is touched;
                // an index that is not in the table makes the lookup below throw inside the try,
                // so the method returns false.
                return false;
            }

            RegistryKey key = null;

            try
            {
                // Convert index to array of bytes to store in the registry as a binary value
                var valToSave = new byte[3];
                // Byte order (function, first descriptor, second descriptor) must match the order
                // in which GetProgButtonIndex reads the value back.
                valToSave[0] = ProgBttnOptions.progBttnOptions[index].function;
                valToSave[1] = ProgBttnOptions.progBttnOptions[index].reportDescriptorInfo_0;
                valToSave[2] = ProgBttnOptions.progBttnOptions[index].reportDescriptorInfo_1;

                // Open the registry key to store the P value
                key = Registry.CurrentUser.CreateSubKey(bSystem ? REG_KEYPAD_CONFIG_PATH_SYSTEM : REG_KEYPAD_CONFIG_PATH_USER, true);

                // Save the value
                key.SetValue(REG_KEYPAD_BUTTON_P + progButtonNum.ToString(), valToSave, RegistryValueKind.Binary);
            }
            catch
            {
                // Any failure from the table lookup or the registry returns false, and nothing is
                // written for this button.
                return false;
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }

            return true;
        }

        // Write the default settings
        internal bool SetDefaults(bool bSystem)
        {
            // Holds the result of all nine writes in the chosen scope.
            bool bSucceeded;

            if (bSystem)
            {
                // The non-short-circuit & runs every write even after one fails, so as many
                // defaults as possible are applied, and the result is true only if all nine
                // succeed.
                bSucceeded = SetKeypadBrightness(true, DefaultSettings.Settings.Keypad.AllUserSettings.KeypadBacklightBrightness) &
                        SetProgButtonIndex(true, 1, DefaultSettings.Settings.Keypad.AllUserSettings.ProgrammableButtonP1) &
                        SetProgButtonIndex(true, 2, DefaultSettings.Settings.Keypad.AllUserSettings.ProgrammableButtonP2) &
                        SetProgButtonIndex(true, 3, DefaultSettings.Settings.Keypad.AllUserSettings.ProgrammableButtonP3) &
                        SetProgButtonIndex(true, 4, DefaultSettings.Settings.Keypad.AllUserSettings.ProgrammableButtonP4) &
                        SetProgButtonIndex(true, 5, DefaultSettings.Settings.Keypad.AllUserSettings.ProgrammableButtonP5) &
                        SetProgButtonIndex(true, 6, DefaultSettings.Settings.Keypad.AllUserSettings.ProgrammableButtonP6) &
                        SetProgButtonIndex(true, 7, DefaultSettings.Settings.Keypad.AllUserSettings.ProgrammableButtonP7) &
                        SetProgButtonIndex(true, 8, DefaultSettings.Settings.Keypad.AllUserSettings.ProgrammableButtonP8);
            }
            else
            {
                // The per-user defaults go through the same nine writes; a default brightness
                // outside 0 to 255 deletes the stored value instead of writing it.
                bSucceeded = SetKeypadBrightness(false, DefaultSettings.Settings.Keypad.PerUserSettings.KeypadBacklightBrightness) &
                        SetProgButtonIndex(false, 1, DefaultSettings.Settings.Keypad.PerUserSettings.ProgrammableButtonP1) &
                        SetProgButtonIndex(false, 2, DefaultSettings.Settings.Keypad.PerUserSettings.ProgrammableButtonP2) &
                        SetProgButtonIndex(false, 3, DefaultSettings.Settings.Keypad.PerUserSettings.ProgrammableButtonP3) &
                        SetProgButtonIndex(false, 4, DefaultSettings.Settings.Keypad.PerUserSettings.ProgrammableButtonP4) &
                        SetProgButtonIndex(false, 5, DefaultSettings.Settings.Keypad.PerUserSettings.ProgrammableButtonP5) &
                        SetProgButtonIndex(false, 6, DefaultSettings.Settings.Keypad.PerUserSettings.ProgrammableButtonP6) &
                        SetProgButtonIndex(false, 7, DefaultSettings.Settings.Keypad.PerUserSettings.ProgrammableButtonP7) &
                        SetProgButtonIndex(false, 8, DefaultSettings.Settings.Keypad.PerUserSettings.ProgrammableButtonP8);
            }

            return bSucceeded;
        }

        // Are the settings at default?
        internal bool AreAllSettingsAtDefault(bool bSystem)
        {
            if (bSystem)
            {
                // The non-short-circuit & reads all nine values every time; the result is true
                // only when the brightness and all eight buttons equal the all-users defaults, and
                // a missing button value counts as its own button number.
                return GetKeypadBrightness(true) == DefaultSettings.Settings.Keypad.AllUserSettings.KeypadBacklightBrightness &
                    GetProgButtonIndex(true, 1) == DefaultSettings.Settings.Keypad.AllUserSettings.ProgrammableButtonP1 &
                    GetProgButtonIndex(true, 2) == DefaultSettings.Settings.Keypad.AllUserSettings.ProgrammableButtonP2 &
                    GetProgButtonIndex(true, 3) == DefaultSettings.Settings.Keypad.AllUserSettings.ProgrammableButtonP3 &
                    GetProgButtonIndex(true, 4) == DefaultSettings.Settings.Keypad.AllUserSettings.ProgrammableButtonP4 &
                    GetProgButtonIndex(true, 5) == DefaultSettings.Settings.Keypad.AllUserSettings.ProgrammableButtonP5 &
                    GetProgButtonIndex(true, 6) == DefaultSettings.Settings.Keypad.AllUserSettings.ProgrammableButtonP6 &
                    GetProgButtonIndex(true, 7) == DefaultSettings.Settings.Keypad.AllUserSettings.ProgrammableButtonP7 &
                    GetProgButtonIndex(true, 8) == DefaultSettings.Settings.Keypad.AllUserSettings.ProgrammableButtonP8;
            }
            else
            {
                // With nothing stored per-user, the reads give -1 and eight zeros, so that state
                // counts as default only if the per-user defaults are -1 for brightness and 0 for
                // every button.
                return GetKeypadBrightness(false) == DefaultSettings.Settings.Keypad.PerUserSettings.KeypadBacklightBrightness &
                    GetProgButtonIndex(false, 1) == DefaultSettings.Settings.Keypad.PerUserSettings.ProgrammableButtonP1 &
                    GetProgButtonIndex(false, 2) == DefaultSettings.Settings.Keypad.PerUserSettings.ProgrammableButtonP2 &
                    GetProgButtonIndex(false, 3) == DefaultSettings.Settings.Keypad.PerUserSettings.ProgrammableButtonP3 &
                    GetProgButtonIndex(false, 4) == DefaultSettings.Settings.Keypad.PerUserSettings.ProgrammableButtonP4 &
                    GetProgButtonIndex(false, 5) == DefaultSettings.Settings.Keypad.PerUserSettings.ProgrammableButtonP5 &
                    GetProgButtonIndex(false, 6) == DefaultSettings.Settings.Keypad.PerUserSettings.ProgrammableButtonP6 &
                    GetProgButtonIndex(false, 7) == DefaultSettings.Settings.Keypad.PerUserSettings.ProgrammableButtonP7 &
                    GetProgButtonIndex(false, 8) == DefaultSettings.Settings.Keypad.PerUserSettings.ProgrammableButtonP8;
            }
        }

        /// <summary>
        /// A new array of 52 translated names is built on each read, so the text follows the
        /// current language each time it is fetched.
        /// </summary>
        internal string[] ProgrammableButtonListSystem =>
            new string[] { Translations.Translate(Translations.StringKeypadOptions_VolumeUp),
            Translations.Translate(Translations.StringKeypadOptions_VolumeDown),
            Translations.Translate(Translations.StringKeypadOptions_Enter),
            Translations.Translate(Translations.StringKeypadOptions_UpArrowRotated),
            Translations.Translate(Translations.StringKeypadOptions_DownArrowRotated),
            Translations.Translate(Translations.StringKeypadOptions_LeftArrowRotated),
            Translations.Translate(Translations.StringKeypadOptions_RightArrowRotated),
            Translations.Translate(Translations.StringKeypadOptions_ToggleScreenKeybd),
            Translations.Translate(Translations.StringKeypadOptions_UpArrow),
            Translations.Translate(Translations.StringKeypadOptions_DownArrow),
            Translations.Translate(Translations.StringKeypadOptions_LeftArrow),
            Translations.Translate(Translations.StringKeypadOptions_RightArrow),
            Translations.Translate(Translations.StringKeypadOptions_BrightnessUp),
            Translations.Translate(Translations.StringKeypadOptions_BrightnessDown),
            Translations.Translate(Translations.StringKeypadOptions_Camera),
            Translations.Translate(Translations.StringKeypadOptions_Escape),
            Translations.Translate(Translations.StringKeypadOptions_Backspace),
            Translations.Translate(Translations.StringKeypadOptions_Tab),
            Translations.Translate(Translations.StringKeypadOptions_BackTab),
            Translations.Translate(Translations.StringKeypadOptions_ScreenGrab),
            Translations.Translate(Translations.StringKeypadOptions_PrtScn),
            Translations.Translate(Translations.StringKeypadOptions_AltPrtScn),
            Translations.Translate(Translations.StringKeypadOptions_SwitchTasks),
            Translations.Translate(Translations.StringKeypadOptions_CycleWindowsApps),
            Translations.Translate(Translations.StringKeypadOptions_TaskManager),
            Translations.Translate(Translations.StringKeypadOptions_SAS),
            Translations.Translate(Translations.StringKeypadOptions_CloseApp),
            Translations.Translate(Translations.StringKeypadOptions_WindowsContext),
            Translations.Translate(Translations.StringKeypadOptions_WindowsExplorer),
            Translations.Translate(Translations.StringKeypadOptions_LockConsole),
            Translations.Translate(Translations.StringKeypadOptions_LockOrientation),
            Translations.Translate(Translations.StringKeypadOptions_EnDisTouchscreen),
            Translations.Translate(Translations.StringKeypadOptions_Maximize),
            Translations.Translate(Translations.StringKeypadOptions_Minimize),
            Translations.Translate(Translations.StringKeypadOptions_MinimizeAll),
            Translations.Translate(Translations.StringKeypadOptions_MoveWindowLeft),
            Translations.Translate(Translations.StringKeypadOptions_MoveWindowRight),
            Translations.Translate(Translations.StringKeypadOptions_ShowDesktop),
            Translations.Translate(Translations.StringKeypadOptions_VertMaximize),
            Translations.Translate(Translations.StringKeypadOptions_LaunchVoiceTyping),
            Translations.Translate(Translations.StringKeypadOptions_F1),
            Translations.Translate(Translations.StringKeypadOptions_F2),
            Translations.Translate(Translations.StringKeypadOptions_F3),
            Translations.Translate(Translations.StringKeypadOptions_F4),
            Translations.Translate(Translations.StringKeypadOptions_F5),
            Translations.Translate(Translations.StringKeypadOptions_F6),
            Translations.Translate(Translations.StringKeypadOptions_F7),
            Translations.Translate(Translations.StringKeypadOptions_F8),
            Translations.Translate(Translations.StringKeypadOptions_F9),
            Translations.Translate(Translations.StringKeypadOptions_F10),
            Translations.Translate(Translations.StringKeypadOptions_F11),
            Translations.Translate(Translations.StringKeypadOptions_F12) };

        /// <summary>
        /// The same 52 names behind a leading "use all-users setting" entry at position 0, the
        /// value GetProgButtonIndex returns when no per-user setting is stored.
        /// </summary>
        internal string[] ProgrammableButtonListUser =>
            new string[] { Translations.Translate(Translations.StringKeypadOptions_UseAllUsersSetting),
            Translations.Translate(Translations.StringKeypadOptions_VolumeUp),
            Translations.Translate(Translations.StringKeypadOptions_VolumeDown),
            Translations.Translate(Translations.StringKeypadOptions_Enter),
            Translations.Translate(Translations.StringKeypadOptions_UpArrowRotated),
            Translations.Translate(Translations.StringKeypadOptions_DownArrowRotated),
            Translations.Translate(Translations.StringKeypadOptions_LeftArrowRotated),
            Translations.Translate(Translations.StringKeypadOptions_RightArrowRotated),
            Translations.Translate(Translations.StringKeypadOptions_ToggleScreenKeybd),
            Translations.Translate(Translations.StringKeypadOptions_UpArrow),
            Translations.Translate(Translations.StringKeypadOptions_DownArrow),
            Translations.Translate(Translations.StringKeypadOptions_LeftArrow),
            Translations.Translate(Translations.StringKeypadOptions_RightArrow),
            Translations.Translate(Translations.StringKeypadOptions_BrightnessUp),
            Translations.Translate(Translations.StringKeypadOptions_BrightnessDown),
            Translations.Translate(Translations.StringKeypadOptions_Camera),
            Translations.Translate(Translations.StringKeypadOptions_Escape),
            Translations.Translate(Translations.StringKeypadOptions_Backspace),
            Translations.Translate(Translations.StringKeypadOptions_Tab),
            Translations.Translate(Translations.StringKeypadOptions_BackTab),
            Translations.Translate(Translations.StringKeypadOptions_ScreenGrab),
            Translations.Translate(Translations.StringKeypadOptions_PrtScn),
            Translations.Translate(Translations.StringKeypadOptions_AltPrtScn),
            Translations.Translate(Translations.StringKeypadOptions_SwitchTasks),
            Translations.Translate(Translations.StringKeypadOptions_CycleWindowsApps),
            Translations.Translate(Translations.StringKeypadOptions_TaskManager),
            Translations.Translate(Translations.StringKeypadOptions_SAS),
            Translations.Translate(Translations.StringKeypadOptions_CloseApp),
            Translations.Translate(Translations.StringKeypadOptions_WindowsContext),
            Translations.Translate(Translations.StringKeypadOptions_WindowsExplorer),
            Translations.Translate(Translations.StringKeypadOptions_LockConsole),
            Translations.Translate(Translations.StringKeypadOptions_LockOrientation),
            Translations.Translate(Translations.StringKeypadOptions_EnDisTouchscreen),
            Translations.Translate(Translations.StringKeypadOptions_Maximize),
            Translations.Translate(Translations.StringKeypadOptions_Minimize),
            Translations.Translate(Translations.StringKeypadOptions_MinimizeAll),
            Translations.Translate(Translations.StringKeypadOptions_MoveWindowLeft),
            Translations.Translate(Translations.StringKeypadOptions_MoveWindowRight),
            Translations.Translate(Translations.StringKeypadOptions_ShowDesktop),
            Translations.Translate(Translations.StringKeypadOptions_VertMaximize),
            Translations.Translate(Translations.StringKeypadOptions_LaunchVoiceTyping),
            Translations.Translate(Translations.StringKeypadOptions_F1),
            Translations.Translate(Translations.StringKeypadOptions_F2),
            Translations.Translate(Translations.StringKeypadOptions_F3),
            Translations.Translate(Translations.StringKeypadOptions_F4),
            Translations.Translate(Translations.StringKeypadOptions_F5),
            Translations.Translate(Translations.StringKeypadOptions_F6),
            Translations.Translate(Translations.StringKeypadOptions_F7),
            Translations.Translate(Translations.StringKeypadOptions_F8),
            Translations.Translate(Translations.StringKeypadOptions_F9),
            Translations.Translate(Translations.StringKeypadOptions_F10),
            Translations.Translate(Translations.StringKeypadOptions_F11),
            Translations.Translate(Translations.StringKeypadOptions_F12) };
    }
}
