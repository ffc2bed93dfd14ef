/*
 * Drives a Sierra Wireless EM7411 through AT!GPSNMEASENTENCE and AT!GNSSCONFIG. All sentence bits
 * share one 32-bit word, and GLONASS and Galileo are turned on or off separately through
 * GNSSCONFIG. The constructor builds target masks from GnssSettings. ReadSettings parses the
 * current word and enable flags into the _NEW fields. SetDefaults writes the combined mask and
 * derives the enable flags from it. AreGnssSettingsAtDefault compares the pending state with the
 * targets.
 */
using System;
using System.IO.Ports;
using System.Management;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ST1AppSetDefaults
{
	class GnssEm7411Model : GnssBaseModel
	{
		// Constants
		public static readonly string GNSS_DESCRIPTION = "Sierra Wireless";
		internal const string GPSNMEASENTENCE = "!GPSNMEASENTENCE";
		internal const string GNSSCONFIG = "!GNSSCONFIG";
		internal const string RESET = "!reset";

		/// <summary>
		/// The constellations use separate bit ranges in one word, so OR-ing the three masks builds
		/// the full value. With every flag set it is 0x1F | 0x1C0 | 0x41E00 = 0x41FDF.
		/// </summary>
		internal const int GPS_GGA_MASK = 0x00000001;
		internal const int GPS_RMC_MASK = 0x00000002;
		internal const int GPS_GSV_MASK = 0x00000004;
		internal const int GPS_GSA_MASK = 0x00000008;
		internal const int GPS_VTG_MASK = 0x00000010;
		internal const int GPS_MASK = (GPS_GGA_MASK | GPS_RMC_MASK | GPS_GSV_MASK | GPS_GSA_MASK | GPS_VTG_MASK);

		internal const int GLONASS_GSV_MASK = 0x00000040;
		internal const int GLONASS_GSA_MASK = 0x00000080;
		internal const int GLONASS_GNS_MASK = 0x00000100;
		internal const int GLONASS_MASK = (GLONASS_GSV_MASK | GLONASS_GSA_MASK | GLONASS_GNS_MASK);

		internal const int GALILEO_RMC_MASK = 0x00000200;
		internal const int GALILEO_GSV_MASK = 0x00000400;
		internal const int GALILEO_GSA_MASK = 0x00000800;
		internal const int GALILEO_VTG_MASK = 0x00001000;
		/// <summary>
		/// Galileo bits are not contiguous: GGA is bit 15 and GNS is bit 18.
		/// </summary>
		internal const int GALILEO_GGA_MASK = 0x00008000;
		internal const int GALILEO_GNS_MASK = 0x00040000;
		internal const int GALILEO_MASK = (GALILEO_RMC_MASK | GALILEO_GSV_MASK | GALILEO_GSA_MASK | GALILEO_VTG_MASK | GALILEO_GGA_MASK | GALILEO_GNS_MASK);


		// Start config
		internal int _nmeaSettings;
		internal bool _glonassEnabled;
		internal bool _galileoEnabled;

		// Modified config. The changes we want to make
		internal int _nmeaSettings_NEW;
		internal bool _glonassEnabled_NEW;
		internal bool _galileoEnabled_NEW;

		// Modified config. The defaults
		internal int _defaultGpsMask = GPS_MASK;
		internal int _defaultGlonassMask = GLONASS_MASK;
		internal int _defaultGalileoMask = GALILEO_MASK;

		public override string GnssDescription { get { return GNSS_DESCRIPTION; } }
		public override string ModuleType { get { return "Sierra Wireless EM7411"; } }
		public override string ResetCommand { get { return RESET; } }

		/// <summary>
		/// BeiDou flags are not used by this model. Only GPS, GLONASS and Galileo sentences are
		/// mapped.
		/// </summary>
		internal GnssEm7411Model(GnssSettings gnssSettings)
		{
			_defaultGpsMask =
				(gnssSettings.GpsSentences.GGA ? GPS_GGA_MASK : 0) |
				(gnssSettings.GpsSentences.GSA ? GPS_GSA_MASK : 0) |
				(gnssSettings.GpsSentences.GSV ? GPS_GSV_MASK : 0) |
				(gnssSettings.GpsSentences.RMC ? GPS_RMC_MASK : 0) |
				(gnssSettings.GpsSentences.VTG ? GPS_VTG_MASK : 0);
			_defaultGlonassMask =
				(gnssSettings.GlonassSentences.GNS ? GLONASS_GNS_MASK : 0) |
				(gnssSettings.GlonassSentences.GSA ? GLONASS_GSA_MASK : 0) |
				(gnssSettings.GlonassSentences.GSV ? GLONASS_GSV_MASK : 0);
			_defaultGalileoMask =
				(gnssSettings.GalileoSentences.GGA ? GALILEO_GGA_MASK : 0) |
				(gnssSettings.GalileoSentences.GNS ? GALILEO_GNS_MASK : 0) |
				(gnssSettings.GalileoSentences.GSA ? GALILEO_GSA_MASK : 0) |
				(gnssSettings.GalileoSentences.GSV ? GALILEO_GSV_MASK : 0) |
				(gnssSettings.GalileoSentences.RMC ? GALILEO_RMC_MASK : 0) |
				(gnssSettings.GalileoSentences.VTG ? GALILEO_VTG_MASK : 0);

			// Start config
			_nmeaSettings = 0;
			_glonassEnabled = false;
			_galileoEnabled = false;

			// Define new config
			_nmeaSettings_NEW = 0;
			_glonassEnabled_NEW = false;
			_galileoEnabled_NEW = false;
		}

		/// <summary>
		/// Takes the text after the first space of the reply line and parses it as hexadecimal, so
		/// "!GPSNMEASENTENCE: 41FDF" gives 0x41FDF. A missing line, a missing second field or
		/// non-hex text returns false.
		/// </summary>
		internal bool Em7411ReadSettings(out int nmeaSettings, out bool glonassEnabled, out bool galileoEnabled)
		{
			nmeaSettings = 0;
			glonassEnabled = false;
			galileoEnabled = false;

			string s = GetSetting("!GPSNMEASENTENCE?", "!GPSNMEASENTENCE:");
			if (s.Equals(""))
				return false;

			try
			{
				string hexString = s.Split(' ')[1];
				nmeaSettings = Convert.ToInt32(hexString, 16);
			}
			catch
			{
				return false;
			}

			int[] gnssEnables = GetGNSSConfig();
			if (null == gnssEnables)
				return false;

			// Index 0 comes from the GLONASS line and index 1 from the GAL line. Any non-zero
			// digit counts as enabled.
			glonassEnabled = gnssEnables[0] != 0;
			galileoEnabled = gnssEnables[1] != 0;
			return true;
		}

		public override bool ReadSettings()
		{
			if (!Em7411ReadSettings(out _nmeaSettings, out _glonassEnabled, out _galileoEnabled))
				return false;

			// Setup pending settings to default current settings
			_nmeaSettings_NEW = _nmeaSettings;
			_glonassEnabled_NEW = _glonassEnabled;
			_galileoEnabled_NEW = _galileoEnabled;

			return true;
		}

		/// <summary>
		/// Sends AT!GNSSCONFIG? and collects one digit each from the reply lines naming GLONASS and
		/// GAL. Only empty reads count toward the four retries. Other non-empty lines are skipped
		/// without counting, so reading ends on OK, ERROR or four empty reads.
		/// </summary>
		internal int[] GetGNSSConfig()
		{
			string str;
			int[] gnssenable = new int[2];
			int attemptCounter = 0;

			bool foundGlonass = false;
			bool foundGal = false;

			if (hComPort == (IntPtr)INVALID_HANDLE_VALUE)
				return null;

			try
			{
				uint dwBytesWritten;
				byte[] osBuffer = Encoding.ASCII.GetBytes(ATcmd + GNSSCONFIG + "?" + LineEnding);
				if (false == Native.WriteFile(hComPort, osBuffer, (uint)osBuffer.Length, out dwBytesWritten, IntPtr.Zero) || dwBytesWritten != osBuffer.Length)
				{
					return null;
				}

				// Loop until we get the standard OK response or an ERROR or we timeout trying
				while (attemptCounter < 4)
				{
					str = ComReadLine();
					if (str.Contains("GLONASS"))
					{
						// Takes only the last character of the line, so the status must be a
						// single trailing digit. A non-digit throws, the catch below swallows it,
						// and the method returns null because the flag was never set.
						gnssenable[0] = Convert.ToInt32(str.Substring(str.Length - 1, 1));
						foundGlonass = true;
					}
					else if (str.Contains("GAL"))
					{
						gnssenable[1] = Convert.ToInt32(str.Substring(str.Length - 1, 1));
						foundGal = true;
					}
					else if (str.StartsWith("OK"))
						break;
					else if (str.Contains("ERROR"))
					{
						return null; // error, no reason to continue
					}
					else if (str == "")
					{
						Thread.Sleep(250);      // no response, wait a bit then retry
						attemptCounter++;
					}
				}
			}
			catch (Exception) { }
			// Both lines must have been seen, otherwise the result is null and Em7411ReadSettings
			// fails.
			if (!foundGlonass || !foundGal)
				return null;

			return gnssenable;
		}

		internal bool UpdateModuleSettings()
		{
			// Always sends the combined default mask in uppercase hex, for example
			// AT!GPSNMEASENTENCE=41FDF, whatever the pending mask holds.
			if (SendCommand(GPSNMEASENTENCE + "=" + (_defaultGpsMask | _defaultGlonassMask | _defaultGalileoMask).ToString("X")))
			{
				// Each constellation is enabled only when the pending word has at least one of its
				// default sentence bits. If all GLONASS flags are false, its default mask is 0, so
				// GLONASS is disabled even though SetDefaults first set the flag true.
				_glonassEnabled_NEW = (_nmeaSettings_NEW & _defaultGlonassMask) != 0;
				_galileoEnabled_NEW = (_nmeaSettings_NEW & _defaultGalileoMask) != 0;

				// Only the second and fourth fields vary. For example, all defaults give
				// AT!GNSSCONFIG=1,1,0,1,0.
				if (!SendCommand(GNSSCONFIG + "=1," + (_glonassEnabled_NEW ? "1" : "0") + ",0," + (_galileoEnabled_NEW ? "1" : "0") + ",0"))
				{
					return false;
				}
			}
			else
				return false;

			return true;
		}
		/// <summary>
		/// An enable flag is at default when it matches whether that constellation has any default
		/// sentence bits. This matches the flags that UpdateModuleSettings derives after a
		/// successful write.
		/// </summary>
		public override bool AreGnssSettingsAtDefault()
		{
			// Check for defaults
			if (((_defaultGpsMask | _defaultGlonassMask | _defaultGalileoMask) != _nmeaSettings_NEW) ||
				_glonassEnabled_NEW != (_defaultGlonassMask != 0) ||
				_galileoEnabled_NEW != (_defaultGalileoMask != 0))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// The enable flags set true here are recomputed from the mask in UpdateModuleSettings, but
		/// only once the mask command succeeds. If it fails, they stay true.
		/// </summary>
		public override bool SetDefaults()
		{
			// Set Defaults
			_nmeaSettings_NEW = _defaultGpsMask | _defaultGlonassMask | _defaultGalileoMask;
			_glonassEnabled_NEW = true;
			_galileoEnabled_NEW = true;

			return UpdateModuleSettings();
		}
	}
}
