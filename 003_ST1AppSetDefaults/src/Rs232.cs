/*
 * Applies the built-in serial port defaults through the IO driver. It opens the driver, checks
 * that the hardware reports the RS232 I/O ID, and starts from the configuration byte and voltage
 * read back from the hardware. The settings then set or clear single flag bits in that byte and
 * may choose a new pin 9 voltage. The byte and the voltage are each written, read back and
 * compared, and a mismatch or a failed call makes the result false. Both writes are always
 * attempted, and the driver is closed on each normal return after a successful open.
 */
using System.Threading;

namespace ST1AppSetDefaults
{
    class Rs232
    {
        internal readonly Log _log;

        // async config routine
        private readonly AutoResetEvent trigger;
        /// <summary>
        /// Working copy of the configuration byte; HasBuiltinRs232 seeds it with the value read
        /// from hardware, so bits that no setting touches are written back as they were read.
        /// </summary>
        private byte _builtinConfig = 0x00;
        /// <summary>
        /// Hardware value, read first when the port is detected and again after the write so it can
        /// be compared with the working copy.
        /// </summary>
        private byte _builtinConfigInHw = 0x00;
        /// <summary>
        /// Voltage to write; it keeps the value read from hardware unless pin 9 is set to a powered
        /// mode.
        /// </summary>
        private uint _builtinVoltage;
        private uint _builtinVoltageInHw;

        // dock async
        byte _dockConfig = 0x00;
        byte _dockConfigInHw = 0x00;
        uint _dockVoltage;
        uint _dockVoltageInHw;


        public Rs232(Log log)
        {
            this._log = log;
        }

        public bool SetRs232Defaults(Rs232Settings rs232Settings)
        {
            Rs232DriverAccess da = new Rs232DriverAccess();

            if (!da.OpenDriver())
            {
                _log.LogMessage("Failed to open SELVELIA IO driver.");
                return false;
            }

            // No built-in port counts as success, so hardware without one reports no RS232 error.
            if (!HasBuiltinRs232(da))
            {
                da.CloseDriver();
                return true; //not error case
            }

            //enable port
            _builtinConfig = (rs232Settings.RS232Port == true) ? (byte)(_builtinConfig | Native.RS232_ENABLE_POD) : (byte)(_builtinConfig & ~Native.RS232_ENABLE_POD);

            //enable/disable rs232 signals during sleep
            _builtinConfig = (rs232Settings.RS232SignalsEnabledDuringDeviceSleep == true) ? (byte)(_builtinConfig & ~Native.RS232_XVR_TRACK_SLEEP) : (byte)(_builtinConfig | Native.RS232_XVR_TRACK_SLEEP);

            //enable/disable power supply during sleep
            _builtinConfig = (rs232Settings.DisablePowerSupplyDuringDeviceSleep == true) ? (byte)(_builtinConfig | Native.RS232_RI_POWER_TRACK_SLEEP) : (byte)(_builtinConfig & ~Native.RS232_RI_POWER_TRACK_SLEEP);

            //set pin9 function = ri (no state yet), power supply voltage
            switch (rs232Settings.ConfigurePin9AsInputOrPowerSupply)
            {
                // Input mode clears both pin 9 power bits and leaves _builtinVoltage at the value
                // read from hardware, which is written back unchanged below.
                case (int)PIN9.Input:               //0x00 input
                    _builtinConfig = (byte)(_builtinConfig & ~Native.RS232_ENABLE_RI_POWER); //clear rs232 ri intersignal enable bit
                    _builtinConfig = (byte)(_builtinConfig & ~Native.RS232_RI_POWER_TRACK_DTR); //clear DTR intersignal connect bit
                    break;

                // Modes 1 through 4 set ENABLE_RI_POWER and choose a voltage, and modes 3 and 4
                // also set the DTR tracking bit.
                case (int)PIN9.RI_Power:            //0x01 RI power
                    _builtinConfig |= Native.RS232_ENABLE_RI_POWER; //enable ri intersignal connection
                    _builtinConfig = (byte)(_builtinConfig & ~Native.RS232_RI_POWER_TRACK_DTR); //clear DTR intersignal connect bit
                    _builtinVoltage = (uint)PIN9_VOLTAGE._5V;
                    break;

                case (int)PIN9.Track_DTR:            //0x02 DTR
                    _builtinConfig |= Native.RS232_ENABLE_RI_POWER; //enable ri intersignal connection
                    _builtinConfig = (byte)(_builtinConfig & ~Native.RS232_RI_POWER_TRACK_DTR); //clear DTR intersignal connect bit
                    _builtinVoltage = (uint)PIN9_VOLTAGE._12V;
                    break;                
                
                // Values 3 and 4 have no PIN9 member, so they are matched as plain integers.
                case 3://3 TrackDTR/5V
                    _builtinConfig |= Native.RS232_ENABLE_RI_POWER; //enable ri intersignal connection
                    _builtinConfig |= Native.RS232_RI_POWER_TRACK_DTR; //set DTR intersignal connect bit
                    _builtinVoltage = (uint)PIN9_VOLTAGE._5V;
                    break;

                case 4://4 TrackDTR/12V
                    _builtinConfig |= Native.RS232_ENABLE_RI_POWER; //enable ri intersignal connection
                    _builtinConfig |= Native.RS232_RI_POWER_TRACK_DTR; //set DTR intersignal connect bit
                    _builtinVoltage = (uint)PIN9_VOLTAGE._12V;
                    break;

                // Any other value also clears the port enable bit, which turns the port off even
                // when the port setting was true; the voltage stays as read.
                default: //unexpected, disable ri intersignal and power supply
                    _builtinConfig = (byte)(_builtinConfig & ~Native.RS232_ENABLE_POD); //clear rs232 enable port bit
                    _builtinConfig = (byte)(_builtinConfig & ~Native.RS232_ENABLE_RI_POWER); //clear rs232 ri intersignal enable bit
                    _builtinConfig = (byte)(_builtinConfig & ~Native.RS232_RI_POWER_TRACK_DTR); //clear DTR intersignal connect bit
                    break;
            }

            // By here the byte reflects all four settings. For example, starting from 0x00 with
            // the port on, signals enabled during sleep, power not disabled and pin 9 mode 3 gives
            // 0x01 | 0x02 | 0x04 = 0x07, with 0x10 and 0x08 left clear.
            bool retVal = true;
            // Write, read back and compare: a failed write, a failed read or a differing byte each
            // set the result to false, and the voltage step below runs in every case.
            if (true == da.SetConfig(_builtinConfig))
            {
                if (true == da.GetConfig(out _builtinConfigInHw))
                {
                    if (_builtinConfig != _builtinConfigInHw)
                    {
                        retVal = false;
                    }
                }
                else
                {
                    retVal = false;
                }
            }
            else
            {
                retVal = false;
            }
            // The voltage goes through the same write, read-back and compare; for input mode or an
            // unknown mode, this rewrites the voltage read earlier.
            if (true == da.SetVoltage(_builtinVoltage))
            {
                if (true == da.GetVoltage(out _builtinVoltageInHw))
                {
                    if (_builtinVoltage != _builtinVoltageInHw)
                    {
                        retVal = false;
                    }
                }
                else
                {
                    retVal = false;
                }
            }
            else
            {
                retVal = false;
            }

            da.CloseDriver();

            return retVal;
        }

        /// <summary>
        /// Returns true only when the driver reports IO_ID_RS232, and in that case also copies the
        /// current configuration and voltage into both the hardware and working fields. A failed
        /// read is logged but does not change the result.
        /// </summary>
        private bool HasBuiltinRs232(Rs232DriverAccess da)
        {
            bool retVal = false;
            // A null or unopened driver is logged and reported as having no port, so the ID
            // request is never sent.
            if (da == null || !da.IsOpen())
            {
                _log.LogMessage("Error communicating with the SELVELIA IO Driver.");
                return retVal;
            }

            if (da.GetIoId(out byte ioId))
            {
                if (ioId == Native.IO_ID_RS232)
                {
                    retVal = true;
                    if (!da.GetConfig(out _builtinConfigInHw)) //otherwise keep default config
                    {
                        _log.LogMessage("Error communicating with the SELVELIA IO Driver.");
                    }
                    _builtinConfig = _builtinConfigInHw;
                    if (!da.GetVoltage(out _builtinVoltageInHw)) //otherwise keep default voltage
                    {
                        _log.LogMessage("Error communicating with the SELVELIA IO Driver.");
                    }
                    _builtinVoltage = _builtinVoltageInHw;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Values match pin 9 setting numbers 0 to 2; settings 3 and 4 are handled by number in the
        /// switch.
        /// </summary>
        internal enum PIN9
        {
            Input = 0,
            RI_Power = 1,
            Track_DTR = 2,
        };

        /// <summary>
        /// Voltage values passed to the driver; they equal VOLTAGE_5V and VOLTAGE_12V in Native.
        /// </summary>
        internal enum PIN9_VOLTAGE
        {
            _5V = 5400,
            _12V = 12400,
        };
    }
}
