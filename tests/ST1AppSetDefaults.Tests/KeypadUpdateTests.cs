using Microsoft.Win32;
using Xunit;

namespace ST1AppSetDefaults.Tests
{
    public class KeypadUpdateTests
    {
        [Fact]
        public void KeypadAndUpdateDefaultsLandInTheRegistry()
        {
            Log log = new Log();
            KeypadSettings keypad = new KeypadSettings();
            keypad.AllUserSettings.KeypadBacklightBrightness = 100;
            keypad.PerUserSettings.ProgrammableButtonP3 = 5;

            Assert.True(new Keypad(log).SetKeypadDefaults(keypad));

            using (RegistryKey system = Registry.CurrentUser.OpenSubKey("SOFTWARE\\DorneBex\\KeypadSystem"))
            using (RegistryKey user = Registry.CurrentUser.OpenSubKey("SOFTWARE\\DorneBex\\KeypadUser"))
            {
                Assert.Equal(100, system.GetValue("Brightness"));
                Assert.Null(user.GetValue("Brightness"));
                Assert.NotNull(system.GetValue("Button_P8"));
                Assert.NotEqual(user.GetValue("Button_P3"), user.GetValue("Button_P1"));
            }

            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\DorneBex", false);
            Assert.False(new Update(log).SetUpdateDefaults(new UpdateSettings()));
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\DorneBex").Close();
            Assert.True(new Update(log).SetUpdateDefaults(new UpdateSettings { CheckForUpdatesAutomatically = false }));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DorneBex"))
            {
                Assert.Equal(0, key.GetValue("CheckForUpdatesAutomatically"));
            }
        }
    }
}
