using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using FTD2XX_NET;
using ST1AppDeviceSettings.Models;
using ST1AppDeviceSettings.ViewModels;
using Xunit;
using static ST1AppDeviceSettings.Models.Rs232Model;

namespace ST1AppDeviceSettings.Tests
{
    /// <summary>
    /// The RS-232 page's model: the built-in port through the I/O driver stand-in, the dock port
    /// through the FTDI stand-in. Its constructor starts the polling thread, whose body refers to
    /// WPF (Application, Mouse) that Mono lacks, so the model is made without it and each test runs
    /// the steps one polling pass runs.
    /// </summary>
    public class Rs232Tests
    {
        private static Rs232Model Model()
        {
            Rs232Model model = (Rs232Model)FormatterServices.GetUninitializedObject(typeof(Rs232Model));
            Set(model, "_rvm", FormatterServices.GetUninitializedObject(typeof(Rs232ViewModel)));
            Set(model, "trigger", new AutoResetEvent(false));
            Set(model, "stopwatchDock", new Stopwatch());
            Set(model, "_errorText", "");
            Set(model, "_dockFtdiLocation", 0x281u);
            return model;
        }

        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        private static object Get(object target, string field)
        {
            return target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        private static bool Pass(Rs232Model model, string step, object device)
        {
            return (bool)typeof(Rs232Model).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(model, new[] { device });
        }

        [Fact]
        public void BuiltinPortTakesThePin9ChoiceAndVoltage()
        {
            StubState state = new StubState("io").With("io/id", 1).With("io/config", 0x11).With("io/voltage", 5400);
            Rs232Model model = Model();
            Rs232DriverAccess io = new Rs232DriverAccess();
            Assert.True(io.OpenDriver());
            Assert.True(Pass(model, "HasBuiltinRs232", io));
            Assert.True(model.BuiltinPortEnabled);
            Assert.True(model.BuiltinXvrTrackSleep);
            Assert.Equal(PIN9.Input, model.BuiltinPin9);

            model.BuiltinPin9 = PIN9.Track_DTR;
            model.BuiltinPin9Voltage = PIN9_VOLTAGE._12V;
            Assert.True(Pass(model, "SetBuiltinConfig", io));
            Assert.True(Pass(model, "SetBuiltinVoltage", io));
            Assert.Equal("23", state["io/config"]);     // enable, RI power, track DTR, transceiver sleep
            Assert.Equal("12400", state["io/voltage"]);
            io.CloseDriver();

            // Another I/O board answers with another id: no built-in port.
            state.With("io/id", 0);
            Assert.True(io.OpenDriver());
            Assert.False(Pass(model, "HasBuiltinRs232", io));
            io.CloseDriver();
        }

        [Fact]
        public void DockPin9ChoiceReadsBackAsWritten()
        {
            FTDI.Chips.Clear();
            FTDI.Chip chip = new FTDI.Chip { LocId = 0x281, ComPort = "COM7", Cbus0 = 7, Cbus1 = 6, Cbus2 = 7 };
            FTDI.Chips.Add(chip);
            Rs232Model model = Model();
            FTDI ftdi = new FTDI();
            Assert.True(Pass(model, "GetDockConfig", ftdi));
            Assert.Equal(PIN9.Input, model.DockPin9);
            Assert.Equal(PIN9_VOLTAGE._5V, model.DockPin9Voltage);

            model.DockPin9 = PIN9.Track_DTR;
            model.DockPin9Voltage = PIN9_VOLTAGE._12V;
            Assert.True(Pass(model, "SetDockConfig", ftdi));
            Assert.Equal(new byte[] { 6, 6, 6 }, new[] { chip.Cbus0, chip.Cbus1, chip.Cbus2 });
            Assert.Equal(1, chip.Cycles);
            // A polling pass writes the EEPROM again while the choice and its read-back differ.
            Assert.Equal(Get(model, "_dockConfig"), Get(model, "_dockConfigInHw"));
            Assert.Equal(PIN9.Track_DTR, model.DockPin9);

            model.DockPin9 = PIN9.RI_Power;
            Assert.True(Pass(model, "SetDockConfig", ftdi));
            Assert.Equal(new byte[] { 6, 7, 6 }, new[] { chip.Cbus0, chip.Cbus1, chip.Cbus2 });
            Assert.Equal(Get(model, "_dockConfig"), Get(model, "_dockConfigInHw"));
            Assert.Equal(2, chip.EepromWrites);
        }
    }
}
