using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace ST1AppDeviceSettings.Models
{
	/// <summary>
	/// EcDriverAccess.cs -- EC driver handler object
	/// </summary>
	internal class EcDriverAccess : Native
	{
		#region EC PROPERTIES
		// Driver addresses & values
		private const byte BATTERY_1_TEMPERATURE         =   3; //  2 byte read Celsius - Signed
		private const byte BATTERY_1_REMAINING_CAPACITY  =   4; //  2 byte read mAhr - Unsigned
		private const byte BATTERY_1_FULL_CAPACITY       =   5; //  2 byte read mAhr - Unsigned
		private const byte BATTERY_1_PRESENT             =   9; //  1 byte read
		private const byte BATTERY_1_SOC                 =  10; //  2 byte read %
		private const byte BATTERY_1_OK_TO_CHARGE        =  26; //  1 byte read
		private const byte BATTERY_1_TEST_OVERRIDE       =  28; //  1 byte read
		private const byte BATTERY_1_TEST_TEMPERATURE    =  29; //  2 byte read Celsius - Signed

		private const byte BATTERY_1_SHUTDOWN_REQUEST    =  31; //  1 byte read
		private const byte BATTERY_1_OK_TO_DISCHARGE     =  34; //  1 byte read
		private const byte BATTERY_1_VOLTAGE_CELL_1      =  35; //  2 byte read millivolts
		private const byte BATTERY_1_VOLTAGE_CELL_2      =  36; //  2 byte read millivolts
		private const byte BATTERY_1_VOLTAGE_CELL_3      =  37; //  2 byte read millivolts
		private const byte BATTERY_1_VOLTAGE_CELL_4      =  38; //  2 byte read millivolts

		private const byte BATTERY_2_TEMPERATURE         =  67; //  2 byte read Celsius - Signed
		private const byte BATTERY_2_REMAINING_CAPACITY  =  68; //  2 byte read mAhr - Unsigned
		private const byte BATTERY_2_FULL_CAPACITY       =  69; //  2 byte read mAhr - Unsigned
		private const byte BATTERY_2_PRESENT             =  73; //  1 byte read
		private const byte BATTERY_2_SOC                 =  74; //  2 byte read %
		private const byte BATTERY_2_OK_TO_CHARGE        =  90; //  1 byte read
		private const byte BATTERY_2_TEST_OVERRIDE       =  92; //  1 byte read
		private const byte BATTERY_2_TEST_TEMPERATURE    =  93; //  2 byte read Celsius - Signed

		private const byte BATTERY_2_OK_TO_DISCHARGE     =  98; //  1 byte read
		private const byte BATTERY_2_VOLTAGE_CELL_1      =  99; //  2 byte read millivolts
		private const byte BATTERY_2_VOLTAGE_CELL_2      = 100; //  2 byte read millivolts
		private const byte BATTERY_2_VOLTAGE_CELL_3      = 101; //  2 byte read millivolts
		private const byte BATTERY_2_VOLTAGE_CELL_4      = 102; //  2 byte read millivolts

		private const byte CHARGER_PRESENT               = 132; //  1 byte read
		private const byte CHARGER_TEST_OVERRIDE         = 133; //  1 byte read
		private const byte USBC_DEVICE                   = 135; //  1 byte read
		private const byte USBC_CURRENT                  = 136; //  2 byte read mAmps
		private const byte USBC_VOLTAGE                  = 137; //  2 byte read mVolts

		private const byte BATTERY_DOOR_PRESENT          = 146; //  1 byte read

		private const byte SET_TEST_OVERRIDE_BATTERY_1   = 192; //  1 byte settable
		private const byte SET_TEST_OVERRIDE_BATTERY_2   = 193; //  1 byte settable
		private const byte SET_TEST_OVERRIDE_CHARGER     = 194; //  1 byte settable
		private const byte SET_TEST_TEMPERATURE_BATTERY_1 = 198; //  1 byte settable
		private const byte SET_TEST_TEMPERATURE_BATTERY_2 = 199; //  1 byte settable

		private const byte SET_SHUTDOWN_BATTERIES        = 202; //  1 byte settable
		private const byte SET_WDT                       = 223; //  1 byte settable
		#endregion

		private IntPtr hEcDriver;
		private bool connectedToDriver;

		///== Values representing threshold of a battery being in a bad state
		private const ushort CAPACITY_THRESHOLD = 1600;	///! capacity threshold
		private const ushort BALANCE_THRESHOLD = 200;	///! measure of whether a battery is unbalanced
		private const int BATT_TEMP_MAX = 700;			///! indicates battery good threshold

		static bool _batteryPrepOverrideTempBattery1 = false;
		static bool _batteryPrepOverridingBattery1 = false;
		static bool _batteryPrepOverrideTempBattery2 = false;
		static bool _batteryPrepOverridingBattery2 = false;
		static bool _batteryPrepOverridingExternal = false;


		// EC driver read
		private bool ReadEcWord(byte address, ref ushort data)
		{
			bool succ = false;

			// A handle of zero or -1 (INVALID_HANDLE_VALUE) means the driver was never opened or
			// was closed; no IOCTL is attempted.
			if (IntPtr.Zero == hEcDriver || -1 == hEcDriver.ToInt64())
				return false;

			byte tempAddress = address;
			UInt16 value = 0;
			UInt32 BytesReturned = 0;

			// Up to 10 attempts with 5 ms between failures, so a busy EC can stall this call for
			// about 50 ms before it reports failure.
			for (int i = 0; i < 10; i++)
			{
				succ = DeviceIoControl(
					hEcDriver, SELVELIA_EC_IOCTL_READ_WORD,
					ref tempAddress, (UInt32)Marshal.SizeOf(tempAddress),
					ref value, (UInt32)Marshal.SizeOf(value),
					ref BytesReturned, IntPtr.Zero);

				if (succ)
				{
					data = value;
					// A short pause after a good read spaces out back-to-back register accesses to
					// the EC.
					Thread.Sleep(2);
					break;
				}
				else
					Thread.Sleep(5);
			}
			return succ;
		}

		// EC driver write
		public bool WriteEcWord(byte address, UInt16 data)
		{
			SELVELIA_EC_WORD_INFO wordInfo = default(SELVELIA_EC_WORD_INFO);
			wordInfo.regAddr = address;
			wordInfo.data = data;

			if (IntPtr.Zero == hEcDriver || -1 == hEcDriver.ToInt64())
				return false;

			UInt32 BytesReturned = 0;
			bool succ = false;
			int i;
			// Same retry pattern as ReadEcWord: at most 10 tries, 5 ms apart, 2 ms settle after
			// success.
			for (i = 0; i < 10; i++)
			{
				succ = DeviceIoControl(
					hEcDriver, SELVELIA_EC_IOCTL_WRITE_WORD,
					ref wordInfo, (UInt32)Marshal.SizeOf(wordInfo),
					IntPtr.Zero, 0,
					ref BytesReturned, IntPtr.Zero);
				if (succ)
				{
					Thread.Sleep(2);
					break;
				}
				else
					Thread.Sleep(5);
			}
			return succ;
		}

		private bool GetPropertyBool(byte command)
		{
			ushort value = 0;
			// A failed read counts as false, so "not present" and "driver error" look the same to
			// callers.
			return ReadEcWord(command, ref value) && value > 0;
		}

		private short GetPropertyShort(byte command)
		{
			ushort value = 0;
			// The EC word is reinterpreted as signed two's complement, so 0xFFFF reads as -1; a
			// failed read returns 0.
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

		private void SetPropertyBool(byte command, bool writeValue)
		{
			WriteEcWord(command, writeValue ? (ushort)1 : (ushort)0);
		}

		private void SetPropertyShort(byte command, short writeValue)
		{
			// Negative values are written as their two's complement bit pattern, e.g. -1 becomes
			// 0xFFFF.
			WriteEcWord(command, (ushort)writeValue);
		}

		internal EcDriverAccess()
		{
			// -1 marks "no handle" throughout this class; every accessor checks for it before
			// touching the driver.
			hEcDriver = (IntPtr)INVALID_HANDLE_VALUE;
		}

		/// <summary>
		/// Opens a handle to the EC driver
		/// </summary>
		/// <returns>true when successful</returns>
		internal bool OpenDriver()
		{
			hEcDriver = OpenDriver(CLSID_STR_SELVELIA_EC);
			// Only -1 is treated as failure here; a zero handle still sets connectedToDriver but
			// is rejected later by ReadEcWord and WriteEcWord.
			connectedToDriver = hEcDriver != (IntPtr)INVALID_HANDLE_VALUE;
			return connectedToDriver;
		}

		/// <summary>
		/// Indicates whether a handle is actually open to the EC driver
		/// </summary>
		/// <returns>true when open</returns>
		internal bool isOpen { get { return connectedToDriver; } }

		/// <summary>
		/// Closes the handle to the EC driver
		/// </summary>
		internal void CloseDriver()
		{
			connectedToDriver = false;
			if (hEcDriver != (IntPtr)INVALID_HANDLE_VALUE)
			{
				CloseHandle(hEcDriver);
				hEcDriver = (IntPtr)INVALID_HANDLE_VALUE;
			}
		}

		/// <summary>
		/// Gets information about the charger
		/// </summary>
		/// <param name="present">whether the charger is present</param>
		/// <param name="volts">how many volts it's running</param>
		/// <param name="watts">how many watts it can supply</param>
		internal void GetUsbcChargerStatus(out bool present, out int volts, out int watts)
		{
			// Without a driver the charger is reported present with volts = -1 so the caller can
			// show an error rather than "not connected".
			if (hEcDriver == (IntPtr)INVALID_HANDLE_VALUE)
			{
				present = true;		// looks as if it is connected but the info is not provided to the consumer than an error has occured
				volts = -1;			// no voltage is reported
				watts = 0;			// wattage is irrelevant
			}
			else
			{
				// While the charger test override is on, the charger is reported absent even if
				// the EC sees it.
				present = GetPropertyUshort(USBC_DEVICE) == 2
					&& !_batteryPrepOverridingExternal;		// custom equipment (USBC_DEVICE == 2)
				volts = GetPropertyUshort(USBC_VOLTAGE);			// in mVolts
				int amps = GetPropertyUshort(USBC_CURRENT);		// in mAmps
				// mV times mA divided by 1000 gives milliwatts, e.g. 20000 mV * 3000 mA / 1000 =
				// 60000. The int product cannot overflow since both inputs are at most 65535.
				watts = volts * amps / 1000;
			}
		}

		/// <summary>
		/// Gets the battery status information
		/// </summary>
		/// <param name="bay1">true for battery 1, false for battery 2</param>
		/// <param name="status">battery status</param>
		/// <param name="learn">whether to show a Learn More link</param>
		internal void GetBatteryStatus(bool bay1, out string status, out string learn)
		{
			string statusMsg = "";
			bool bShowLearn = false;
			if (hEcDriver == (IntPtr)INVALID_HANDLE_VALUE)
			{
				status = Translations.Translate(Translations.StringError);
				learn = "";
			}
			else
			{
				bool present = GetPropertyBool(bay1 ? BATTERY_1_PRESENT : BATTERY_2_PRESENT);
				if (!present)
				{
					// During battery preparation an overridden bay may read as absent; it is shown
					// as Normal so the override does not look like a missing battery.
					if (bay1 && _batteryPrepOverridingBattery1 || 
						!bay1 && _batteryPrepOverridingBattery2)
						statusMsg = Translations.Translate(Translations.StringNormal);
					else
						statusMsg = Translations.Translate(Translations.StringNotPresent);
				}
				else
				{
					/* Various checks:
					 * CAPACITY: indicates whether the battery is diminished permanently and needs to be replaced
					 *   as defined in 1.6 SQA Plan Rev N Battery Capacity BQA-21143 Range > 1600
					 */
					ushort capacityRemaining = GetPropertyUshort(bay1 ? BATTERY_1_REMAINING_CAPACITY : BATTERY_2_REMAINING_CAPACITY);
					ushort capacityFull = GetPropertyUshort(bay1 ? BATTERY_1_FULL_CAPACITY : BATTERY_2_FULL_CAPACITY);
					bool okToCharge = GetPropertyBool(bay1 ? BATTERY_1_OK_TO_CHARGE : BATTERY_2_OK_TO_CHARGE);
					bool okToDischarge = GetPropertyBool(bay1 ? BATTERY_1_OK_TO_DISCHARGE : BATTERY_2_OK_TO_DISCHARGE);

					/* BALANCE: Condition indicates whether the cells are so imbalanced that it may prevent the battery from charging properly
					 *   as defined in 1.6 SQA Plan Rev N Internal Balance Range < 200
					 */
					ushort c1 = GetPropertyUshort(bay1 ? BATTERY_1_VOLTAGE_CELL_1 : BATTERY_2_VOLTAGE_CELL_1);
					ushort c2 = GetPropertyUshort(bay1 ? BATTERY_1_VOLTAGE_CELL_2 : BATTERY_2_VOLTAGE_CELL_2);
					ushort c3 = GetPropertyUshort(bay1 ? BATTERY_1_VOLTAGE_CELL_3 : BATTERY_2_VOLTAGE_CELL_3);
					ushort c4 = GetPropertyUshort(bay1 ? BATTERY_1_VOLTAGE_CELL_4 : BATTERY_2_VOLTAGE_CELL_4);
					// Maximum and minimum of the four cell voltages in millivolts; their spread is
					// compared with BALANCE_THRESHOLD below.
					ushort max12 = (c1 >= c2) ? c1 : c2;
					ushort max34 = (c3 >= c4) ? c3 : c4;
					ushort max = (max12 >= max34) ? max12 : max34;
					ushort min12 = (c1 <= c2) ? c1 : c2;
					ushort min34 = (c3 <= c4) ? c3 : c4;
					ushort min = (min12 <= min34) ? min12 : min34;

					// Refusal to charge is only judged while the battery is below full capacity,
					// since a full battery also refuses charge.
					if (!okToCharge)
					{
						// Indicates whether the battery will not accept a charge.
						// The following tests assume that the battery is not fully charged. This method will often be called when fully charged.
						if (capacityRemaining < capacityFull)
						{
							short temperature = GetPropertyShort(bay1 ? BATTERY_1_TEMPERATURE : BATTERY_2_TEMPERATURE);
							// Showing too hot/too cold if they are overridden doesn't really make sense.
							if ((!bay1 || !_batteryPrepOverrideTempBattery1)
								&& (bay1 || !_batteryPrepOverrideTempBattery2))
							{
								// Thresholds look like tenths of a degree: 450 is 45.0 C and 0 is
								// 0.0 C or colder.
								if (temperature >= 450)
									statusMsg += Translations.Translate(Translations.StringTooHotToCharge) + ", ";
								else if (temperature <= 0)
									statusMsg += Translations.Translate(Translations.StringTooColdToCharge) + ", ";
								else
								{
									statusMsg += Translations.Translate(Translations.StringChargingError) + ", ";
									bShowLearn = true;
								}
							}
						}
					}

					if (!okToDischarge)
						statusMsg += Translations.Translate(Translations.StringCompletelyDischarged) + ", ";

					if (capacityFull < CAPACITY_THRESHOLD)
					{
						statusMsg += Translations.Translate(Translations.StringReducedCapacity) + ", ";
						bShowLearn = true;		// show the Learn More string
					}

					// Spread above 200 mV flags imbalance, e.g. cells 4100, 4050, 3880, 4000 give
					// 220 and trigger it.
					if (max - min > BALANCE_THRESHOLD)
					{
						statusMsg += Translations.Translate(Translations.StringUnbalanced) + ", ";
						bShowLearn = true;
					}

					// remove the last ", "
					if (statusMsg.Length > 2)
						statusMsg = statusMsg.Remove(statusMsg.Length - 2);
					else
						statusMsg = Translations.Translate(Translations.StringNormal);
				}
				status = statusMsg;
				learn = bShowLearn ? "(" + Translations.Translate(Translations.StringAboutLearnMore) + ")" : "";
			}
		}

		internal bool PresentBattery1 { get { return GetPropertyBool(BATTERY_1_PRESENT); } }
		internal ushort ChargeLevelBattery1 { get { return GetPropertyUshort(BATTERY_1_SOC); } }

		// Battery Temperature
		internal short TestTemperatureBattery1
		{
			get { return GetPropertyShort(BATTERY_1_TEST_TEMPERATURE); }
			set
			{
				// Values up to BATT_TEMP_MAX count as an active override; a larger value clears
				// the flag. The flag is kept locally so the status logic still knows about the
				// override if EC reads become unreliable.
				_batteryPrepOverrideTempBattery1 = value <= BATT_TEMP_MAX;		// keep track in situations EC gets upset

				SetPropertyShort(SET_TEST_TEMPERATURE_BATTERY_1, value);
			}
		}

		// Override
		internal bool OverrideBattery1
		{
			get { return GetPropertyBool(BATTERY_1_TEST_OVERRIDE); }
			set
			{
				// The flag is set before the EC write and stays set even if the write fails.
				_batteryPrepOverridingBattery1 = value;		// keep track in situations EC gets upset

				SetPropertyBool(SET_TEST_OVERRIDE_BATTERY_1, value);
			}
		}

		internal bool PresentBattery2 { get { return GetPropertyBool(BATTERY_2_PRESENT); } }
		internal ushort ChargeLevelBattery2 { get { return GetPropertyUshort(BATTERY_2_SOC); } }

		// Battery Temperature
		internal short TestTemperatureBattery2
		{
			get { return GetPropertyShort(BATTERY_2_TEST_TEMPERATURE); }
			set
			{
				_batteryPrepOverrideTempBattery2 = value <= BATT_TEMP_MAX;      // keep track in situations EC gets upset

				SetPropertyShort(SET_TEST_TEMPERATURE_BATTERY_2, value);
			}
		}

		// Override
		internal bool OverrideBattery2
		{
			get { return GetPropertyBool(BATTERY_2_TEST_OVERRIDE); }
			set
			{
				_batteryPrepOverridingBattery2 = value;		// keep track in situations EC gets upset

				SetPropertyBool(SET_TEST_OVERRIDE_BATTERY_2, value);
			}
		}

		internal bool PresentExternal { get { return GetPropertyBool(CHARGER_PRESENT); } }

		// Override charger
		internal bool OverrideExternal
		{
			get { return GetPropertyBool(CHARGER_TEST_OVERRIDE); }
			set
			{
				// This flag also hides the charger in GetUsbcChargerStatus.
				_batteryPrepOverridingExternal = value;		// keep track in situations EC gets upset

				SetPropertyBool(SET_TEST_OVERRIDE_CHARGER, value);
			}
		}

		// option to disable the battery in order to get the system to shut down
		public bool ShutdownRequest
		{
			// The getter does not read a shutdown register; it reports true once neither battery
			// is present.
			get { return !PresentBattery1 && !PresentBattery2; }
			set { SetPropertyBool(SET_SHUTDOWN_BATTERIES, value); }
		}
		#region Port Tab only accesses
		public bool DoorClosed
		{
			get { return GetPropertyBool(BATTERY_DOOR_PRESENT); }
		}
		#endregion

		#region B part port tab
		public bool FeedWatchDog
		{
			// Write-only. The getter always returns false and does not reflect the EC.
			get { return false; }
			set { SetPropertyBool(SET_WDT, value); }
		}
		#endregion

	}
}
