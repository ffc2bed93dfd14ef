using Microsoft.Win32;
using System.Collections.Generic;

using static ST1AppSetDefaults.Native;
using static ST1AppSetDefaults.Keypad.ProgBttnOptions;
using static ST1AppSetDefaults.Keypad.KEYPAD_BRIGHTNESS_VALUES;

namespace ST1AppSetDefaults
{
    /// <summary>
    /// Writes keypad brightness and programmable-button defaults as registry values. Both the
    /// "system" and "user" variants live under HKEY_CURRENT_USER and differ only in subkey path.
    /// </summary>
    class Keypad
    {
        /// <summary>
        /// Valid programmable button numbers are 1 to 8 inclusive. They form the value names
        /// Button_P1 to Button_P8.
        /// </summary>
        private const int KEYPAD_P_MIN = 1;
        private const int KEYPAD_P_MAX = 8;

        private const string REG_KEYPAD_CONFIG_PATH_SYSTEM  = "SOFTWARE\\DorneBex\\KeypadSystem";
        private const string REG_KEYPAD_CONFIG_PATH_USER    = "SOFTWARE\\DorneBex\\KeypadUser";
        private const string REG_KEYPAD_BUTTON_P            = "Button_P";
        private const string REG_KEYPAD_BRIGHTNESS          = "Brightness";

        internal readonly Log _log;
        
        public Keypad(Log log)
        {
            this._log = log;
        }

        /// <summary>
        /// Uses the non-short-circuit &amp; operator, so every setter runs even after an earlier
        /// one fails. The result is true only if all 18 writes succeed; switching to &amp;&amp;
        /// would skip the remaining writes after the first failure.
        /// </summary>
        public bool SetKeypadDefaults(KeypadSettings keypadSettings)
        {
            bool complete = true;

            return complete &
                   SetKeypadBrightness(true, keypadSettings.AllUserSettings.KeypadBacklightBrightness) & //system setting backlight, all users
                   SetKeypadBrightness(false, keypadSettings.PerUserSettings.KeypadBacklightBrightness) & //user setting backlight, only current user

                   SetProgButtonIndex(true, 1, keypadSettings.AllUserSettings.ProgrammableButtonP1) & //P1, system setting, all users
                   SetProgButtonIndex(true, 2, keypadSettings.AllUserSettings.ProgrammableButtonP2) & //P2, system setting, all users
                   SetProgButtonIndex(true, 3, keypadSettings.AllUserSettings.ProgrammableButtonP3) & //P3, system setting, all users
                   SetProgButtonIndex(true, 4, keypadSettings.AllUserSettings.ProgrammableButtonP4) & //P4, system setting, all users
                   SetProgButtonIndex(true, 5, keypadSettings.AllUserSettings.ProgrammableButtonP5) & //P5, system setting, all users
                   SetProgButtonIndex(true, 6, keypadSettings.AllUserSettings.ProgrammableButtonP6) & //P6, system setting, all users
                   SetProgButtonIndex(true, 7, keypadSettings.AllUserSettings.ProgrammableButtonP7) & //P7, system setting, all users
                   SetProgButtonIndex(true, 8, keypadSettings.AllUserSettings.ProgrammableButtonP8) & //P8, system setting, all users

                   SetProgButtonIndex(false, 1, keypadSettings.PerUserSettings.ProgrammableButtonP1) & //P1, user setting, only current user
                   SetProgButtonIndex(false, 2, keypadSettings.PerUserSettings.ProgrammableButtonP2) & //P2, user setting, only current user
                   SetProgButtonIndex(false, 3, keypadSettings.PerUserSettings.ProgrammableButtonP3) & //P3, user setting, only current user
                   SetProgButtonIndex(false, 4, keypadSettings.PerUserSettings.ProgrammableButtonP4) & //P4, user setting, only current user
                   SetProgButtonIndex(false, 5, keypadSettings.PerUserSettings.ProgrammableButtonP5) & //P5, user setting, only current user
                   SetProgButtonIndex(false, 6, keypadSettings.PerUserSettings.ProgrammableButtonP6) & //P6, user setting, only current user
                   SetProgButtonIndex(false, 7, keypadSettings.PerUserSettings.ProgrammableButtonP7) & //P7, user setting, only current user
                   SetProgButtonIndex(false, 8, keypadSettings.PerUserSettings.ProgrammableButtonP8);   //P8, user setting, only current user
        }

        /// <summary>
        /// The bSystem flag only picks the subkey. Any exception, including a registry permission
        /// failure, is turned into a false return.
        /// </summary>
        internal bool SetKeypadBrightness(bool bSystem, int brightness)
        {
            RegistryKey regKeySt = null;

            try
            {
                // CreateSubKey opens the key if it exists and creates it otherwise, so a first run
                // on a clean profile also succeeds.
                regKeySt = Registry.CurrentUser.CreateSubKey((true == bSystem) ? REG_KEYPAD_CONFIG_PATH_SYSTEM : REG_KEYPAD_CONFIG_PATH_USER, true); //true indicates writeable
                // Accepts any integer from 0 to 255 inclusive, not only the named enum members.
                // For example, 100 is written as is, while NOT_SET (-1) or 256 falls through to
                // the delete branch.
                if ((int)KEYPAD_BRIGHTNESS_VALUES._0_PERC <= brightness && brightness <= (int)KEYPAD_BRIGHTNESS_VALUES._100_PERC)
                {
                    regKeySt.SetValue(REG_KEYPAD_BRIGHTNESS, brightness, RegistryValueKind.DWord);
                }
                else //delete reg key and have keypad use factory/driver default
                {
                    // Passing false means a value that is already absent is not an error, so
                    // repeating the delete is harmless.
                    regKeySt.DeleteValue(REG_KEYPAD_BRIGHTNESS, false);
                }

            }
            catch
            {
                return false; //not expected so no logging
            }
            finally
            {
                // The finally block also runs after the return in catch, so the key handle is
                // released on both paths.
                if (regKeySt != null)
                {
                    regKeySt.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// Stores the three-byte option selected by index as a binary value. For example, button 3
        /// with index 1 writes Button_P3 = { 0x02, 0xE9, 0x00 }. An index with no dictionary entry
        /// (above 52) throws KeyNotFoundException, which the catch turns into false.
        /// </summary>
        internal bool SetProgButtonIndex(bool bSystem, int progButtonNum, int index)
        {
            // Only the lower bound of index is checked here. An index that is too large is caught
            // by the dictionary lookup below.
            if ((KEYPAD_P_MIN > progButtonNum || progButtonNum > KEYPAD_P_MAX) || index < 0) //check param bounds
            {
                return false; //no logging
            }

            RegistryKey regKeySt = null;

            try
            {
                // The byte order set here is the stored layout: function first, then the two
                // report descriptor bytes.
                byte[] data = new byte[3];
                data[0] = progBttnOptions[index].function;
                data[1] = progBttnOptions[index].reportDescriptorInfo_0;
                data[2] = progBttnOptions[index].reportDescriptorInfo_1;
                // The key is opened only after the lookup succeeded, so a bad index fails before
                // the registry is touched.
                regKeySt = Registry.CurrentUser.CreateSubKey((true == bSystem) ? REG_KEYPAD_CONFIG_PATH_SYSTEM : REG_KEYPAD_CONFIG_PATH_USER, true); //true indicates writeable
                regKeySt.SetValue(REG_KEYPAD_BUTTON_P + progButtonNum.ToString(), data, RegistryValueKind.Binary);
            }
            catch
            {
                return false; //not expected so no logging
            }
            finally
            {
                if (regKeySt != null)
                {
                    regKeySt.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// One programmable-button mapping, held as exactly the three bytes SetProgButtonIndex
        /// writes.
        /// </summary>
        internal struct ProgrammableButtonOption
        {
            public ProgrammableButtonOption(byte fctn, byte rd0, byte rd1)
            {
                function = fctn;
                reportDescriptorInfo_0 = rd0;
                reportDescriptorInfo_1 = rd1;
            }

            public byte function;
            public byte reportDescriptorInfo_0;
            public byte reportDescriptorInfo_1;
        }

        /// <summary>
        /// Raw 0 to 255 backlight levels. The steps are not proportional to the percentages: 25% is
        /// 16, not 64. NOT_SET lies outside the 0 to 255 range, so passing it removes the stored
        /// value.
        /// </summary>
        internal enum KEYPAD_BRIGHTNESS_VALUES
        {
            NOT_SET = -1, //needs to be set to a valid value to change
            _0_PERC = 0x00,
            _25_PERC = 0x10, //16, 0.25
            _50_PERC = 0x40, //64, 0.5
            _75_PERC = 0x8F, //143, 0.75
            _100_PERC = 0xFF //255, 1.0
        }

        /// <summary>
        /// Lookup table from the option index used in settings to its three-byte button mapping.
        /// </summary>
        internal static class ProgBttnOptions
        {
            // Programmable Config
            private const byte BUTTON_FUNCTION_NOT_SET = 0x00;
            // Button Function
            private const byte BUTTON_FUNCTION_KEYBOARD = 0x01;
            private const byte BUTTON_FUNCTION_CONSUMER = 0x02;
            /// <summary>
            /// These two function codes are decimal (10 and 11), unlike the hex codes above.
            /// </summary>
            private const byte BUTTON_FUNCTION_USE_HELPER_QUEUE = 10;
            private const byte BUTTON_FUNCTION_ROTATED_ARROW = 11;

            /// <summary>
            /// Command codes carried in the third byte when the function is
            /// BUTTON_FUNCTION_USE_HELPER_QUEUE.
            /// </summary>
            private const byte TOGGLE_ONSCREEN_KEYBOARD = 0x01;
            private const byte CAMERA_BUTTON = 0x03;
            private const byte TOGGLE_TOUCHSCREEN_ENDIS = 0x07;

            /// <summary>
            /// Keys must stay contiguous from 0 to 52 because a gap fails the lookup. For KEYBOARD
            /// entries the second byte is a modifier mask, as the rows show: 0x01 CTRL, 0x02 SHIFT,
            /// 0x04 ALT, 0x08 GUI, combined by OR (for example 0x05 is CTRL + ALT). The third byte
            /// is the key. CONSUMER entries carry their code in the second byte instead.
            /// </summary>
            internal static readonly Dictionary<int, ProgrammableButtonOption> progBttnOptions = new Dictionary<int, ProgrammableButtonOption>()
            {
                { 0, new ProgrammableButtonOption(BUTTON_FUNCTION_NOT_SET, 0x00, 0x00)}, //0, not set

                { 1, new ProgrammableButtonOption(BUTTON_FUNCTION_CONSUMER, 0xE9, 0x00)}, //1, Volume up
                { 2, new ProgrammableButtonOption(BUTTON_FUNCTION_CONSUMER, 0xEA, 0x00)}, //2, Volume down

                { 3, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x28)}, //3, ENTER

                { 4, new ProgrammableButtonOption(BUTTON_FUNCTION_ROTATED_ARROW, 0x00, 0x52)}, //4, Up arrow
                { 5, new ProgrammableButtonOption(BUTTON_FUNCTION_ROTATED_ARROW, 0x00, 0x51)}, //5, Right arrow
                { 6, new ProgrammableButtonOption(BUTTON_FUNCTION_ROTATED_ARROW, 0x00, 0x50)}, //6, Down arrow
                { 7, new ProgrammableButtonOption(BUTTON_FUNCTION_ROTATED_ARROW, 0x00, 0x4F)}, //7, Left arrow

                { 8, new ProgrammableButtonOption(BUTTON_FUNCTION_USE_HELPER_QUEUE, 0x00, TOGGLE_ONSCREEN_KEYBOARD)}, //8, Toggle OSK

                { 9, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x52)}, //9, Up arrow
                {10, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x51)}, //10, Right arrow
                {11, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x50)}, //11, Down arrow
                {12, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x4F)}, //12, Left arrow

                {13, new ProgrammableButtonOption(BUTTON_FUNCTION_CONSUMER, 0x6F, 0x00)}, //13, Brightness up
                {14, new ProgrammableButtonOption(BUTTON_FUNCTION_CONSUMER, 0x70, 0x00)}, //14, Brightness down

                {15, new ProgrammableButtonOption(BUTTON_FUNCTION_USE_HELPER_QUEUE, 0x00, CAMERA_BUTTON)}, //15, Camera

                {16, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x29)}, //16, ESC
                {17, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x2A)}, //17, BACKSPACE
                {18, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x2B)}, //18, TAB

                // Unused in KDC/SELVELIA/APLS
                {19, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x02, 0x2B)}, //19, SHIFT + TAB

                // Unused in nPAD
                {20, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x08, 0x46)}, //20, GUI + PRNT SCRN (Windows Snipping Tool)
                {21, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x46)}, //21, PRNT SCRN
                {22, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x04, 0x46)}, //22, ALT + PRNT SCRN
                {23, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x04, 0x2B)}, //23, ALT + TAB
                {24, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x08, 0x2B)}, //24, GUI + TAB
                {25, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x03, 0x29)}, //25, CTRL + SHIFT + ESC
                {26, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x05, 0x4C)}, //26, CTRL + ALT + DELETE
                {27, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x04, 0x3D)}, //27, ALT + F4
                {28, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x08, 0x1B)}, //28, GUI + X (Windows Quick Link Menu)
                {29, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x08, 0x08)}, //29, GUI + E (Windows Explorer)
                {30, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x08, 0x0F)}, //30, GUI + L (Lock workstation)
                {31, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x08, 0x12)}, //31, GUI + O (Orientation lock)

                {32, new ProgrammableButtonOption(BUTTON_FUNCTION_USE_HELPER_QUEUE, 0x00, TOGGLE_TOUCHSCREEN_ENDIS)}, //32, Toggle touch screen

                // Unused in APLS
                {33, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x08, 0x52)}, //33, GUI + UP (snap Windows up)
                {34, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x08, 0x51)}, //34, GUI + RIGHT (snap Windows right)
                {35, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x08, 0x10)}, //35, GUI + M (Minimize all windows)
                {36, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x08, 0x50)}, //36, GUI + DOWN (normalize Windows)
                {37, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x08, 0x4F)}, //37, GUI + LEFT (snap Windows left)
                {38, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x08, 0x07)}, //38, GUI + D (Show desktop)
                {39, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x0A, 0x52)}, //39, SHIFT + GUI + UP (Makes Windows taller or vertically maximizes)
                {40, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x08, 0x0B)}, //40, GUI + H (Share)

                {41, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x3A)}, //41, F1
                {42, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x3B)}, //42, F2
                {43, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x3C)}, //43, F3
                {44, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x3D)}, //44, F4
                {45, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x3E)}, //45, F5
                {46, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x3F)}, //46, F6
                {47, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x40)}, //47, F7
                {48, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x41)}, //48, F8
                {49, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x42)}, //49, F9
                {50, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x43)}, //50, F10
                {51, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x44)}, //51, F11
                {52, new ProgrammableButtonOption(BUTTON_FUNCTION_KEYBOARD, 0x00, 0x45)}  //52, F12
            };
        }
    }
}
