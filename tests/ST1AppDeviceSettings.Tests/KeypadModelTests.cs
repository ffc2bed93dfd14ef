/*
 * Tests the keypad system and user settings models against the current-user registry. Each test
 * starts with the shared key tree deleted, so the first reads show each model's defaults. Writes
 * are checked both through the models and as raw registry values. Out-of-range arguments and
 * unreadable stored bytes are checked for their fallback results, and the restore-defaults model
 * is checked to reset only the scope it is given.
 */
using Microsoft.Win32;
using ST1AppDeviceSettings.Models;
using Xunit;

namespace ST1AppDeviceSettings.Tests
{
    /// <summary>
    /// The keypad pages' models against the registry, in the keys and bytes that ST1AppSetDefaults
    /// writes too.
    /// </summary>
    public class KeypadModelTests
    {
        public KeypadModelTests()
        {
            // xUnit creates a new instance for each test, so every test starts without the tree;
            // passing false means a tree that is already missing raises no error.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\DorneBex", false);
        }

        [Fact]
        public void SystemSettingsAreStoredAndReadBack()
        {
            KeypadSystemSettingsModel system = new KeypadSystemSettingsModel();
            // With nothing stored, the system model reads brightness 64 and, for a programmable
            // button, an index equal to its own number.
            Assert.Equal(64, system.GetKeypadBrightness(true));
            Assert.Equal(5, system.GetProgButtonIndex(5));

            Assert.True(system.SetKeypadBrightness(true, 143));
            Assert.True(system.SetProgButtonIndex(3, 20));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\DorneBex\KeypadSystem"))
            {
                Assert.Equal(143, key.GetValue("Brightness"));
                // The index is stored as a three-byte binary value rather than as the number 20.
                Assert.Equal(new byte[] { 1, 8, 0x46 }, key.GetValue("Button_P3"));
            }
            Assert.Equal(143, system.GetKeypadBrightness(true));
            Assert.Equal(20, system.GetProgButtonIndex(3));

            // Button 9 and index -1 are refused, and reading button 0 gives -1.
            Assert.False(system.SetProgButtonIndex(9, 1));
            Assert.False(system.SetProgButtonIndex(1, -1));
            Assert.Equal(-1, system.GetProgButtonIndex(0));
        }

        [Fact]
        public void UserSettingsFallBackToAllUsers()
        {
            KeypadUserSettingsModel user = new KeypadUserSettingsModel();
            // An empty user key reads brightness -1 and button index 0, unlike the system
            // defaults.
            Assert.Equal(-1, user.GetKeypadBrightness(false));
            Assert.Equal(0, user.GetProgButtonIndex(2));

            // Both 0 and -1 are accepted as user brightness and read back unchanged.
            Assert.True(user.SetKeypadBrightness(false, 0));
            Assert.Equal(0, user.GetKeypadBrightness(false));
            Assert.True(user.SetKeypadBrightness(false, -1));
            Assert.Equal(-1, user.GetKeypadBrightness(false));

            // Bytes that no option holds, and a value of the wrong length.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\DorneBex\KeypadUser"))
            {
                key.SetValue("Button_P1", new byte[] { 9, 9, 9 }, RegistryValueKind.Binary);
                key.SetValue("Button_P2", new byte[] { 1, 0 }, RegistryValueKind.Binary);
            }
            // Bytes of the right length that match no option read as -1, while a value of the
            // wrong length reads as 0, the same as an absent value.
            Assert.Equal(-1, user.GetProgButtonIndex(1));
            Assert.Equal(0, user.GetProgButtonIndex(2));
        }

        [Fact]
        public void RestoreDefaultsWritesTheDefaultSettings()
        {
            KeypadUserSettingsModel user = new KeypadUserSettingsModel();
            KeypadSystemSettingsModel system = new KeypadSystemSettingsModel();
            user.SetKeypadBrightness(false, 255);
            user.SetProgButtonIndex(4, 30);
            system.SetProgButtonIndex(4, 30);

            KeypadRestoreDefaultsModel defaults = new KeypadRestoreDefaultsModel();
            // Passing false resets only the user settings, so the system button 4 keeps its index
            // of 30.
            Assert.True(defaults.SetDefaults(false));
            Assert.Equal(-1, user.GetKeypadBrightness(false));
            Assert.Equal(0, user.GetProgButtonIndex(4));
            Assert.Equal(30, system.GetProgButtonIndex(4));

            // Passing true restores the system defaults: brightness 64, and buttons P1 to P8 back
            // to indexes 1 to 8.
            Assert.True(defaults.SetDefaults(true));
            Assert.Equal(64, system.GetKeypadBrightness(true));
            for (int p = 1; p <= 8; p++)
                Assert.Equal(p, system.GetProgButtonIndex(p));
        }
    }
}
