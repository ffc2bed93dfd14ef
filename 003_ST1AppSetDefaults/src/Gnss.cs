/*
 * Brings the built-in GNSS modem to its default NMEA configuration. It finds the module through
 * WMI, picks the matching model class, opens its COM port, reads the current settings, writes the
 * defaults, resets the modem and checks again. The model object is kept in baseModel between the
 * steps and is replaced on every attempt. SetGnssDefaults retries the whole sequence and reports
 * success even when no attempt works.
 */
using System;
using System.Management;
using System.Threading;

namespace ST1AppSetDefaults
{
	class Gnss
	{
		internal enum MODULE_TYPE { None, EM06, EM7411 }

		internal readonly Log _log;
		internal GnssBaseModel baseModel;

		public Gnss(Log log)
		{
			_log = log;
			baseModel = null;
		}

		/// <summary>
		/// Makes up to 19 attempts, 5 s apart (counter 1 through 19). It returns true even after
		/// all of them fail, so a device without a GNSS module does not fail its caller.
		/// </summary>
		public bool SetGnssDefaults(GnssSettings gnssSettings)
		{
			int attemptCounter = 1;
			while (attemptCounter < 20)
			{
				_log.LogMessage("Trying to set GNSS Defaults...");
				if (TrySetGnssDefaults(gnssSettings))
				{
					return true;
				}

				// Closes a handle that a failed attempt may have left open before the next attempt
				// builds a fresh model and opens the port again.
				if (baseModel != null)
				{
					baseModel.CloseComPort();
				}
				attemptCounter++;
				Thread.Sleep(5000);
			}

			_log.LogMessage("Set gnss defaults timed out after " + attemptCounter + " attempt(s), assumeing no GNSS");
			return true;
		}

		// Returns true if we are successful or if we can detect that the gnss modem is not present
		// We assume that it is present
		bool TrySetGnssDefaults(GnssSettings gnssSettings)
		{
			MODULE_TYPE moduleType;

			// None covers both "no matching modem" and any WMI error, so this path is also
			// retried.
			if (MODULE_TYPE.None == (moduleType = GetGNSSType()))
			{
				_log.LogMessage("GNSS modem not found");
				return false;
			}

			switch (moduleType)
			{
				default:
					_log.LogMessage("Internal error in SetGnssDefaults moduleType");
					return false;
				case MODULE_TYPE.EM06:
					baseModel = new GnssEm06Model(gnssSettings);
					break;
				case MODULE_TYPE.EM7411:
					baseModel = new GnssEm7411Model(gnssSettings);
					break;
			}

			if (!baseModel.OpenComPort())
			{
				_log.LogMessage("Error opening GNSS modem COM port");
				return false;
			}

			if (!baseModel.ReadSettings())
			{
				_log.LogMessage("Error reading GNSS settings");
				return false;
			}

			// When the settings are already at their defaults, nothing is written and no reset is
			// done.
			if (baseModel.AreGnssSettingsAtDefault())
			{
				_log.LogMessage("GNSS settings are at defaults");
				return true;
			}

			if (!baseModel.SetDefaults())
			{
				_log.LogMessage("Error setting GNSS settings to default");
				return false;
			}

			// A failed reset fails this attempt, so the next attempt repeats the read, write and
			// reset.
			if (!ResetModem())
			{
				return false;
			}

			// Check for defaults
			if (!baseModel.AreGnssSettingsAtDefault())
			{
				_log.LogMessage("Error, GNSS settings are not at defaults after modem reset");
				return false;
			}

			_log.LogMessage("Success setting GNSS Defaults");

			return true;
		}

		/// <summary>
		/// Keeps the description of the last WMI modem whose Status is "OK", since a later match
		/// overwrites an earlier one. It matches by substring and tests EM06 before EM7411. Any
		/// exception is swallowed and yields None.
		/// </summary>
		internal MODULE_TYPE GetGNSSType()
		{
			string ModemDescription = "";
			ManagementObjectSearcher Searcher = null;
			ManagementObjectCollection Collection = null;
			try
			{
				Searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_POTSModem");
				Collection = Searcher.Get();
				foreach (ManagementObject WmiObject in Collection)
				{
					if ((string)WmiObject["Status"] == "OK")
						ModemDescription = WmiObject["Description"].ToString();
					WmiObject.Dispose();
				}
				Collection.Dispose();
				Searcher.Dispose();

				if (ModemDescription.Contains(GnssEm06Model.GNSS_DESCRIPTION))
					return MODULE_TYPE.EM06;
				else if (ModemDescription.Contains(GnssEm7411Model.GNSS_DESCRIPTION))
					return MODULE_TYPE.EM7411;
			}
			catch (Exception) { }
			finally
			{
				Collection?.Dispose();
				Searcher?.Dispose();
			}
			return MODULE_TYPE.None;
		}

		internal bool ResetModem()
		{
			if (!baseModel.SendCommand(baseModel.ResetCommand))
			{
				_log.LogMessage("Error sending modem reset command");
				return false;
			}
			else
			{
				// Wait to be sure the port is dead before we try to re-open it
				baseModel.CloseComPort();
				// Fixed 40 s pause after the reset command, before any attempt to reopen.
				Thread.Sleep(40000);

				// If we can't open comport in 30 seconds, something is wrong
				bool port_is_open = false;
				// Up to 60 opens, 500 ms apart, which adds roughly 30 s more before a timeout is
				// reported.
				for (int i = 0; !port_is_open && (i < 60); i++)
				{
					port_is_open = baseModel.OpenComPort();
					if (port_is_open)
						break;

					Thread.Sleep(500);
				}
				if (port_is_open == false)
				{
					_log.LogMessage("Error. Timeout waiting for modem to reset");
					return false;
				}
			}
			return true;
		}
	}
}
