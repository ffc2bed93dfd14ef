using ST1AppDeviceSettings.Models;
using Xunit;

namespace ST1AppDeviceSettings.Tests
{
    /// <summary>
    /// The battery status rules and the battery preparation's EC overrides against the EC stand-in
    /// (one file per register).
    /// </summary>
    public class EcBatteryTests
    {
        private static StubState Battery1(int remaining, int full, int okToCharge, int temperature, int cell3)
        {
            return new StubState("ec").With("ec/9", 1).With("ec/4", remaining).With("ec/5", full)
                .With("ec/26", okToCharge).With("ec/34", 1).With("ec/3", temperature)
                .With("ec/35", 4000).With("ec/36", 4000).With("ec/37", cell3).With("ec/38", 4000);
        }

        private static string Status(out string learn)
        {
            EcDriverAccess ec = new EcDriverAccess();
            Assert.True(ec.OpenDriver());
            string status;
            ec.GetBatteryStatus(true, out status, out learn);
            ec.CloseDriver();
            return status;
        }

        [Fact]
        public void BatteryStatusNamesEachFault()
        {
            string learn;
            Battery1(3000, 3000, 0, 250, 4000);
            Assert.Equal("Normal", Status(out learn));
            Assert.Equal("", learn);

            // Refusing charge below full capacity at 45.0 C, worn, and cells 220 mV apart.
            Battery1(1000, 1500, 0, 450, 3780);
            Assert.Equal("Too hot to charge, Reduced capacity, Unbalanced cells", Status(out learn));
            Assert.Equal("(Learn more)", learn);

            Battery1(2000, 3000, 0, 200, 4000);
            Assert.Equal("Charging error", Status(out learn));
            Assert.Equal("(Learn more)", learn);
        }

        [Fact]
        public void PreparationOverridesHideTheirEffectsUntilReleased()
        {
            string learn;
            StubState state = Battery1(2000, 3000, 0, 200, 4000);
            EcDriverAccess ec = new EcDriverAccess();
            Assert.True(ec.OpenDriver());

            // The preparation stops charging with a cold test temperature (BATT_TEMP_COLD) and
            // releases it with BATT_TEMP_MAX + 1.
            ec.TestTemperatureBattery1 = -10;
            Assert.Equal("65526", state["ec/198"]);
            Assert.Equal("Normal", Status(out learn));
            ec.TestTemperatureBattery1 = 701;
            Assert.Equal("Charging error", Status(out learn));

            // A battery it switches off still reads as there.
            state.With("ec/9", 0);
            ec.OverrideBattery1 = true;
            Assert.Equal("1", state["ec/192"]);
            Assert.Equal("Normal", Status(out learn));
            ec.OverrideBattery1 = false;
            Assert.Equal("0", state["ec/192"]);
            Assert.Equal("Not present", Status(out learn));
            ec.CloseDriver();
        }
    }
}
