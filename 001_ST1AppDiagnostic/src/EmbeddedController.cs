using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace ST1AppDiagnostic
{
    /// <summary>
    /// EC driver handler object. The timer thread reads it and the UI thread disconnects it, so
    /// every driver access holds the same lock.
    /// </summary>
    internal class EmbeddedController : Native
    {
        // Driver addresses
        private const byte BATTERY_1_TEMPERATURE         =   3; //  2 byte read Celsius - Signed
        private const byte BATTERY_1_REMAINING_CAPACITY  =   4; //  2 byte read mAhr - Unsigned
        private const byte BATTERY_1_FULL_CAPACITY       =   5; //  2 byte read mAhr - Unsigned
        private const byte BATTERY_1_PRESENT             =   9; //  1 byte read
        private const byte BATTERY_1_OK_TO_DISCHARGE     =  34; //  1 byte read

        private const byte BATTERY_2_TEMPERATURE         =  67; //  2 byte read Celsius - Signed
        private const byte BATTERY_2_REMAINING_CAPACITY  =  68; //  2 byte read mAhr - Unsigned
        private const byte BATTERY_2_FULL_CAPACITY       =  69; //  2 byte read mAhr - Unsigned
        private const byte BATTERY_2_PRESENT             =  73; //  1 byte read
        private const byte BATTERY_2_OK_TO_DISCHARGE     =  98; //  1 byte read

        private const byte CHARGER_PRESENT               = 132; //  1 byte read
        private const byte USBC_DEVICE                   = 135; //  1 byte read
        private const byte USBC_CURRENT                  = 136; //  2 byte read mAmps
        private const byte USBC_VOLTAGE                  = 137; //  2 byte read mVolts
        private const byte TEMPERATURE_CPU               = 138; //  2 byte read 0.1 Celsius - Signed
        private const byte FAN_RPM                       = 139; //  2 byte read
        private const byte FAN_PWM                       = 140; //  2 byte read %
        private const byte USBC_MOISTURE                 = 141; //  1 byte read

        private readonly object driverLock = new object();
        private IntPtr hEcDriver = (IntPtr)INVALID_HANDLE_VALUE;
        private bool readFailed = false;

        // EC driver read; opens the driver when no handle is open
        private bool ReadEcWord(byte address, ref ushort data)
        {
            lock (this.driverLock)
            {
                bool succ = false;

                if (IntPtr.Zero == this.hEcDriver || INVALID_HANDLE_VALUE == this.hEcDriver.ToInt64())
                    this.hEcDriver = OpenDriver(CLSID_STR_SELVELIA_EC);

                if (IntPtr.Zero != this.hEcDriver && INVALID_HANDLE_VALUE != this.hEcDriver.ToInt64())
                {
                    byte tempAddress = address;
                    UInt16 value = 0;
                    UInt32 BytesReturned = 0;

                    for (int i = 0; i < 10; i++)
                    {
                        succ = DeviceIoControl(
                            this.hEcDriver, SELVELIA_EC_IOCTL_READ_WORD,
                            ref tempAddress, (UInt32)Marshal.SizeOf(tempAddress),
                            ref value, (UInt32)Marshal.SizeOf(value),
                            ref BytesReturned, IntPtr.Zero);

                        if (succ)
                        {
                            data = value;
                            Thread.Sleep(2);
                            break;
                        }
                        else
                            Thread.Sleep(5);
                    }
                }

                if (!succ)
                    this.readFailed = true;
                return succ;
            }
        }

        private bool GetPropertyBool(byte command)
        {
            ushort value = 0;
            return ReadEcWord(command, ref value) && value > 0;
        }

        private short GetPropertyShort(byte command)
        {
            ushort value = 0;
            if (ReadEcWord(command, ref value))
                return (short)value;
            return 0;
        }

        private ushort GetPropertyUshort(byte command)
        {
            ushort value = 0;
            if (ReadEcWord(command, ref value))
                return value;
            return 0;
        }

        /// <summary>
        /// True when every read since the last call succeeded; each call starts a new tick.
        /// </summary>
        public bool isReady()
        {
            lock (this.driverLock)
            {
                bool ready = !this.readFailed;
                this.readFailed = false;
                return ready;
            }
        }

        /// <summary>
        /// Closes the handle to the EC driver; the next read opens it again.
        /// </summary>
        public void Disconnect()
        {
            lock (this.driverLock)
            {
                if (this.hEcDriver != (IntPtr)INVALID_HANDLE_VALUE)
                {
                    CloseHandle(this.hEcDriver);
                    this.hEcDriver = (IntPtr)INVALID_HANDLE_VALUE;
                }
            }
        }

        public bool PresentCharger { get { return GetPropertyBool(CHARGER_PRESENT); } }

        public bool PresentBattery1 { get { return GetPropertyBool(BATTERY_1_PRESENT); } }
        public bool FullBattery1 { get { return GetPropertyBool(BATTERY_1_PRESENT) && GetPropertyUshort(BATTERY_1_REMAINING_CAPACITY) >= GetPropertyUshort(BATTERY_1_FULL_CAPACITY); } }
        public ushort FullCapacityBattery1 { get { return GetPropertyUshort(BATTERY_1_FULL_CAPACITY); } }
        public bool OkToDischargeBattery1 { get { return GetPropertyBool(BATTERY_1_OK_TO_DISCHARGE); } }
        public short TemperatureBattery1 { get { return GetPropertyShort(BATTERY_1_TEMPERATURE); } }

        public bool PresentBattery2 { get { return GetPropertyBool(BATTERY_2_PRESENT); } }
        public bool FullBattery2 { get { return GetPropertyBool(BATTERY_2_PRESENT) && GetPropertyUshort(BATTERY_2_REMAINING_CAPACITY) >= GetPropertyUshort(BATTERY_2_FULL_CAPACITY); } }
        public ushort FullCapacityBattery2 { get { return GetPropertyUshort(BATTERY_2_FULL_CAPACITY); } }
        public bool OkToDischargeBattery2 { get { return GetPropertyBool(BATTERY_2_OK_TO_DISCHARGE); } }
        public short TemperatureBattery2 { get { return GetPropertyShort(BATTERY_2_TEMPERATURE); } }

        public short TemperatureCpu { get { return GetPropertyShort(TEMPERATURE_CPU); } }
        public ushort FanRpm { get { return GetPropertyUshort(FAN_RPM); } }
        public ushort FanPwm { get { return GetPropertyUshort(FAN_PWM); } }

        // custom equipment (USBC_DEVICE == 2) is the USB-C charger, as 005 reads it
        public bool PresentUsbcCharger { get { return GetPropertyUshort(USBC_DEVICE) == 2; } }
        public ushort VoltageUsbcCharger { get { return GetPropertyUshort(USBC_VOLTAGE); } }
        public ushort CurrentUsbcCharger { get { return GetPropertyUshort(USBC_CURRENT); } }

        public bool Wet { get { return GetPropertyBool(USBC_MOISTURE); } }
    }
}
