/*
 * Drives a Quectel EM06 through +QGPSCFG AT commands. It keeps one NMEA bit mask per constellation
 * plus a gnssconfig code that enables several constellations at once. The constructor turns
 * GnssSettings flags into the target masks. ReadSettings fills the current values and copies them
 * into the _NEW fields. AreGnssSettingsAtDefault compares those _NEW fields with the targets, and
 * SetDefaults overwrites them and writes the targets to the module. All I/O goes through the base
 * class GetSetting and SendCommand on the open port.
 */
using System;
using System.IO.Ports;
using System.Management;
using System.Runtime.ConstrainedExecution;

namespace ST1AppSetDefaults
{
	class GnssEm06Model : GnssBaseModel
	{
		// Constants
		public static readonly string GNSS_DESCRIPTION = "Quectel USB Modem";
		public const string QGPSCFG = "+QGPSCFG";
		internal const string GNSSCONFIG = "\"gnssconfig\"";
		public const string GPSNMEATYPE = "\"gpsnmeatype\"";
		public const string GLONASSNMEATYPE = "\"glonassnmeatype\"";
		public const string GALILEONMEATYPE = "\"galileonmeatype\"";
		public const string BEIDOUNMEATYPE = "\"beidounmeatype\"";
		public const string RESET = "+cfun=1,1";

		/// <summary>
		/// Each constellation has its own mask starting at bit 0, sent in a separate command. With
		/// every flag set, the masks are GPS 0x1F = 31, GLONASS 0x07 = 7, Galileo 0x01 = 1 and
		/// BeiDou 0x03 = 3.
		/// </summary>
		internal const int GPS_GGA_MASK = 0x01;
		internal const int GPS_RMC_MASK = 0x02;
		internal const int GPS_GSV_MASK = 0x04;
		internal const int GPS_GSA_MASK = 0x08;
		internal const int GPS_VTG_MASK = 0x10;
		internal const int GPS_MASK = (GPS_GGA_MASK | GPS_RMC_MASK | GPS_GSV_MASK | GPS_GSA_MASK | GPS_VTG_MASK);
		internal const int GLONASS_GSV_MASK = 0x01;
		internal const int GLONASS_GSA_MASK = 0x02;
		internal const int GLONASS_GNS_MASK = 0x04;
		internal const int GLONASS_MASK = (GLONASS_GSV_MASK | GLONASS_GSA_MASK | GLONASS_GNS_MASK);
		/// <summary>
		/// Galileo has only a GSV bit here, so the other GalileoSentences flags have no effect on
		/// this model.
		/// </summary>
		internal const int GALILEO_GSV_MASK = 0x01;
		internal const int GALILEO_MASK = (GALILEO_GSV_MASK);
		internal const int BEIDOU_GSA_MASK = 0x01;
		internal const int BEIDOU_GSV_MASK = 0x02;
		internal const int BEIDOU_MASK = (BEIDOU_GSA_MASK | BEIDOU_GSV_MASK);


		// Starting config
		internal bool _glonassEnabled;
		internal bool _galileoEnabled;
		internal bool _beiDouEnabled;
		internal int _gpsNmeaSettings;
		internal int _glonassNmeaSettings;
		internal int _galileoNmeaSettings;
		internal int _beiDouNmeaSettings;

		// Modified config. The defaults
		internal int _defaultGpsMask = GPS_MASK;
		internal int _defaultGlonassMask = GLONASS_MASK;
		internal int _defaultGalileoMask = GALILEO_MASK;
		internal int _defaultBeiDouMask = BEIDOU_MASK;

		// Modified config. The changes we want to make
		internal bool _glonassEnabled_NEW;
		internal bool _galileoEnabled_NEW;
		internal bool _beiDouEnabled_NEW;
		internal int _gpsNmeaSettings_NEW;
		internal int _glonassNmeaSettings_NEW;
		internal int _galileoNmeaSettings_NEW;
		internal int _beiDouNmeaSettings_NEW;

		public override string GnssDescription { get { return GNSS_DESCRIPTION; } }
		public override string ModuleType { get { return "Quectel EM06"; } }
		public override string ResetCommand { get { return RESET; } }

		/// <summary>
		/// Example: GPS with GSV false and all other flags true gives 0x01 | 0x08 | 0x02 | 0x10 =
		/// 0x1B = 27.
		/// </summary>
		internal GnssEm06Model(GnssSettings gnssSettings)
		{
			// Convert from settings to appropriate mask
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
				(gnssSettings.GalileoSentences.GSV ? GALILEO_GSV_MASK : 0);
			_defaultBeiDouMask =
				(gnssSettings.BeiDouSentences.GSA ? BEIDOU_GSA_MASK : 0) |
				(gnssSettings.BeiDouSentences.GSV ? BEIDOU_GSV_MASK : 0);

			// Start config
			_glonassEnabled = false;
			_galileoEnabled = false;
			_beiDouEnabled = false;
			_gpsNmeaSettings = 0;
			_glonassNmeaSettings = 0;
			_galileoNmeaSettings = 0;
			_beiDouNmeaSettings = 0;

			// Define new config
			_glonassEnabled_NEW = false;
			_galileoEnabled_NEW = false;
			_beiDouEnabled_NEW = false;
			_gpsNmeaSettings_NEW = 0;
			_glonassNmeaSettings_NEW = 0;
			_galileoNmeaSettings_NEW = 0;
			_beiDouNmeaSettings_NEW = 0;
		}

		/// <summary>
		/// Sends AT+QGPSCFG=&lt;type&gt;, for example AT+QGPSCFG="gpsnmeatype", and keeps the reply
		/// line that contains the quoted type followed by a comma. It returns -1 when no such line
		/// arrives or when the second comma-separated field is not an integer.
		/// </summary>
		internal int GetEm06Setting(string type)
		{
			int value;

			string s = GetSetting(QGPSCFG + "=" + type, type + ",");
			if (s.Equals(""))
				return -1;

			try
			{
				// For a reply such as +QGPSCFG: "gpsnmeatype",31, the split gives "31" at index 1,
				// so the result is 31.
				value = Convert.ToInt32(s.Split(',')[1]);
			}
			catch
			{
				return -1;
			}

			return value;
		}

		internal bool Em06ReadSettings(out bool glonassEnabled, out bool galileoEnabled, out bool beiDouEnabled, out int gpsNmeaSettings, out int glonassNmeaSettings, out int galileoNmeaSettings, out int beiDouNmeaSettings)
		{
			glonassEnabled = false;
			galileoEnabled = false;
			beiDouEnabled = false;
			gpsNmeaSettings = 0;
			glonassNmeaSettings = 0;
			galileoNmeaSettings = 0;
			beiDouNmeaSettings = 0;

			// The reads run in this fixed order, and the first failure returns false. The outs are
			// already set to neutral values, but fields read before the failure keep what was
			// read.
			int gnssConfig = GetEm06Setting(GNSSCONFIG);
			if (-1 == gnssConfig)
				return false;

			gpsNmeaSettings = GetEm06Setting(GPSNMEATYPE);
			if (-1 == gpsNmeaSettings)
				return false;

			glonassNmeaSettings = GetEm06Setting(GLONASSNMEATYPE);
			if (-1 == glonassNmeaSettings)
				return false;

			galileoNmeaSettings = GetEm06Setting(GALILEONMEATYPE);
			if (-1 == galileoNmeaSettings)
				return false;

			beiDouNmeaSettings = GetEm06Setting(BEIDOUNMEATYPE);
			if (-1 == beiDouNmeaSettings)
				return false;

			// Decodes gnssconfig into the three extra constellations, for example 1 = all three
			// and 4 = GLONASS only. A code outside 0 to 6 returns false even though the NMEA masks
			// were already read.
			switch (gnssConfig)
			{
				default:
					return false;
				case 0:
					glonassEnabled = false;
					beiDouEnabled = false;
					galileoEnabled = false;
					break;
				case 1:
					glonassEnabled = true;
					beiDouEnabled = true;
					galileoEnabled = true;
					break;
				case 2:
					glonassEnabled = true;
					beiDouEnabled = true;
					galileoEnabled = false;
					break;
				case 3:
					glonassEnabled = true;
					beiDouEnabled = false;
					galileoEnabled = true;
					break;
				case 4:
					glonassEnabled = true;
					beiDouEnabled = false;
					galileoEnabled = false;
					break;
				case 5:
					glonassEnabled = false;
					beiDouEnabled = true;
					galileoEnabled = true;
					break;
				case 6:
					glonassEnabled = false;
					beiDouEnabled = false;
					galileoEnabled = true;
					break;
			}
			return true;
		}

		/// <summary>
		/// Reading into the starting fields and then copying them into _NEW means
		/// AreGnssSettingsAtDefault judges the module as it was read, until SetDefaults changes the
		/// _NEW fields.
		/// </summary>
		public override bool ReadSettings()
		{
			if (!Em06ReadSettings(out _glonassEnabled, out _galileoEnabled, out _beiDouEnabled, out _gpsNmeaSettings, out _glonassNmeaSettings, out _galileoNmeaSettings, out _beiDouNmeaSettings))
				return false;

			// Setup pending settings to default current settings
			_glonassEnabled_NEW = _glonassEnabled;
			_galileoEnabled_NEW = _galileoEnabled;
			_beiDouEnabled_NEW = _beiDouEnabled;
			_gpsNmeaSettings_NEW = _gpsNmeaSettings;
			_glonassNmeaSettings_NEW = _glonassNmeaSettings;
			_galileoNmeaSettings_NEW = _galileoNmeaSettings;
			_beiDouNmeaSettings_NEW = _beiDouNmeaSettings;

			return true;
		}

		/// <summary>
		/// Writes the four NMEA masks first and gnssconfig last. Each command must get OK, or the
		/// method stops there, so a failure can leave some masks written and others not.
		/// </summary>
		internal bool UpdateModuleSettings()
		{
			// We don't simply force all these to default unless we are actually setting them, b/c a previous device owner might not have wanted them to be default
			if (!SendCommand("+QGPSCFG=\"gpsnmeatype\"," + _defaultGpsMask.ToString()))
				return false;
			if (!SendCommand("+QGPSCFG=\"glonassnmeatype\"," + _defaultGlonassMask.ToString()))
				return false;
			if (!SendCommand("+QGPSCFG=\"galileonmeatype\"," + _defaultGalileoMask.ToString()))
				return false;
			if (!SendCommand("+QGPSCFG=\"beidounmeatype\"," + _defaultBeiDouMask.ToString()))
				return false;

			int newGnssConfig;
			// This chain is the reverse of the switch in Em06ReadSettings. The one combination it
			// doesn't list, BeiDou alone, ends in the internal-error branch.
			if (!_glonassEnabled_NEW && !_beiDouEnabled_NEW && !_galileoEnabled_NEW)
			{
				newGnssConfig = 0;
			}
			else if (_glonassEnabled_NEW && _beiDouEnabled_NEW && _galileoEnabled_NEW)
			{
				newGnssConfig = 1;
			}
			else if (_glonassEnabled_NEW && _beiDouEnabled_NEW && !_galileoEnabled_NEW)
			{
				newGnssConfig = 2;
			}
			else if (_glonassEnabled_NEW && !_beiDouEnabled_NEW && _galileoEnabled_NEW)
			{
				newGnssConfig = 3;
			}
			else if (_glonassEnabled_NEW && !_beiDouEnabled_NEW && !_galileoEnabled_NEW)
			{
				newGnssConfig = 4;
			}
			else if (!_glonassEnabled_NEW && _beiDouEnabled_NEW && _galileoEnabled_NEW)
			{
				newGnssConfig = 5;
			}
			else if (!_glonassEnabled_NEW && !_beiDouEnabled_NEW && _galileoEnabled_NEW)
			{
				newGnssConfig = 6;
			}
			else
			{
				// Internal Error
				return false;
			}
			// After SetDefaults all three flags are true, so the value sent here is 1.
			if (!SendCommand("+QGPSCFG=\"gnssconfig\"," + newGnssConfig.ToString()))
				return false;

			return true;
		}
		/// <summary>
		/// The module is at defaults only when gnssconfig enabled all three constellations and each
		/// mask matches its target. With default settings that means gnssconfig 1 and masks 31, 7,
		/// 1 and 3.
		/// </summary>
		public override bool AreGnssSettingsAtDefault()
		{
			// Check for defaults
			if (!_glonassEnabled_NEW || !_galileoEnabled_NEW || !_beiDouEnabled_NEW ||
				(_defaultGpsMask != _gpsNmeaSettings_NEW) ||
				(_defaultGlonassMask != _glonassNmeaSettings_NEW) ||
				(_defaultGalileoMask != _galileoNmeaSettings_NEW) ||
				(_defaultBeiDouMask != _beiDouNmeaSettings_NEW))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Updates the pending fields first, so a later AreGnssSettingsAtDefault on this object
		/// returns true whether or not the module writes succeed.
		/// </summary>
		public override bool SetDefaults()
		{
			// Set Defaults
			_glonassEnabled_NEW = true;
			_galileoEnabled_NEW = true;
			_beiDouEnabled_NEW = true;
			_gpsNmeaSettings_NEW = _defaultGpsMask;
			_glonassNmeaSettings_NEW = _defaultGlonassMask;
			_galileoNmeaSettings_NEW = _defaultGalileoMask;
			_beiDouNmeaSettings_NEW = _defaultBeiDouMask;

			return UpdateModuleSettings();
		}
	}
}
