/*
 * Checks that setting update defaults, when the vendor registry key is absent, returns false and
 * does not create that key.
 */
using Microsoft.Win32;
using Xunit;

namespace ST1AppSetDefaults.Tests
{
    public class UpdateDefaultsTests
    {
        [Fact]
        public void WithoutTheVendorKeyUpdateDefaultsFailAndWriteNothing()
        {
            // The false argument keeps an already missing key from throwing.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\DorneBex", false);

            Assert.False(new Update(new Log()).SetUpdateDefaults(new UpdateSettings()));
            Assert.Null(Registry.LocalMachine.OpenSubKey("SOFTWARE\\DorneBex"));
        }
    }
}
