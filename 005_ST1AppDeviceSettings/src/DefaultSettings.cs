/*
 * Loads the machine-wide default settings from an XML file, once, into a tree of plain classes,
 * and falls back to that tree's built-in values. DefaultSettings.Settings is filled by Read when
 * the type is first initialized. Settings and its nested classes give the shape of the XML through
 * their property names. Their property initializers give the values used when the file, or any one
 * element in it, is absent.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace ST1AppDeviceSettings
{
	/// <summary>
	/// The default settings from DefaultSettings.xml in the Program Files folder, read once on
	/// first use. If the file is missing or cannot be parsed, the built-in defaults of Settings are
	/// kept.
	/// </summary>
	internal static class DefaultSettings
	{
		/// <summary>
		/// On a 32-bit process under 64-bit Windows, ProgramFiles points at the x86 folder.
		/// </summary>
		private static string defaultSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"DorneBex\DefaultSettings.xml");

		/// <summary>
		/// Assigned by the static initializer, so Read runs once, on first use of the class. Every
		/// reader then shares this one instance, and because its properties have setters, a change
		/// made by one reader is seen by all of them.
		/// </summary>
		internal static readonly Settings Settings = Read();

		private static Settings Read()
		{
			// No file: the values are the property initializers of Settings and its nested
			// classes.
			if (!File.Exists(defaultSettingsPath))
				return new Settings();

			try
			{
				// XmlSerializer builds a new Settings with its constructor before filling it, so
				// any element missing from the file keeps its initializer value. Element names
				// follow the property names, e.g. Keypad, then AllUserSettings, then
				// KeypadBacklightBrightness.
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(Settings));

				using (FileStream xmlStream = new FileStream(defaultSettingsPath, FileMode.Open, FileAccess.Read))
				{
					return (Settings)xmlSerializer.Deserialize(xmlStream);
				}
			}
			catch (Exception)
			{
				// Any failure, such as a locked file or malformed XML, throws away the whole file
				// instead of keeping the part read so far.
				return new Settings();
			}
		}
	}

	public class Settings
	{
		public KeypadSettings Keypad { get; set; } = new KeypadSettings();
		public TouchscreenSettings Touchscreen { get; set; } = new TouchscreenSettings();
		public GnssSettings GNSS { get; set; } = new GnssSettings();
		public Rs232Settings RS232 { get; set; } = new Rs232Settings();
		public MiscSettings Misc { get; set; } = new MiscSettings();
		public UpdateSettings Update { get; set; } = new UpdateSettings();
	}

	public class KeypadSettings
	{
		public AllUserSettings AllUserSettings { get; set; } = new AllUserSettings();
		public PerUserSettings PerUserSettings { get; set; } = new PerUserSettings();
	}

	/// <summary>
	/// Named apart from the Touchscreen page; the XML element is still "Touchscreen", the property
	/// name.
	/// </summary>
	public class TouchscreenSettings
	{
		public int TouchscreenProfile { get; set; }
		public bool AllowEdgeSwipe { get; set; }
	}

	public class AllUserSettings
	{
		/// <summary>
		/// Built-in values used when the file gives none: brightness 64, and button Pn set to n,
		/// e.g. P3 = 3.
		/// </summary>
		public int KeypadBacklightBrightness { get; set; } = 64;
		public int ProgrammableButtonP1 { get; set; } = 1;
		public int ProgrammableButtonP2 { get; set; } = 2;
		public int ProgrammableButtonP3 { get; set; } = 3;
		public int ProgrammableButtonP4 { get; set; } = 4;
		public int ProgrammableButtonP5 { get; set; } = 5;
		public int ProgrammableButtonP6 { get; set; } = 6;
		public int ProgrammableButtonP7 { get; set; } = 7;
		public int ProgrammableButtonP8 { get; set; } = 8;
	}

	public class PerUserSettings
	{
		/// <summary>
		/// Unlike the all-users values, the per-user brightness starts at -1 and every button at 0.
		/// </summary>
		public int KeypadBacklightBrightness { get; set; } = -1;
		public int ProgrammableButtonP1 { get; set; }
		public int ProgrammableButtonP2 { get; set; }
		public int ProgrammableButtonP3 { get; set; }
		public int ProgrammableButtonP4 { get; set; }
		public int ProgrammableButtonP5 { get; set; }
		public int ProgrammableButtonP6 { get; set; }
		public int ProgrammableButtonP7 { get; set; }
		public int ProgrammableButtonP8 { get; set; }
	}

	public class GnssSettings
	{
		public GpsSentences GpsSentences { get; set; } = new GpsSentences();
		public GlonassSentences GlonassSentences { get; set; } = new GlonassSentences();
		public GalileoSentences GalileoSentences { get; set; } = new GalileoSentences();
		public BeiDouSentences BeiDouSentences { get; set; } = new BeiDouSentences();
	}

	public class GpsSentences
	{
		/// <summary>
		/// Every NMEA sentence of every constellation is on unless the file turns it off.
		/// </summary>
		public bool GGA { get; set; } = true;
		public bool GSA { get; set; } = true;
		public bool GSV { get; set; } = true;
		public bool RMC { get; set; } = true;
		public bool VTG { get; set; } = true;
	}

	public class GlonassSentences
	{
		public bool GNS { get; set; } = true;
		public bool GSA { get; set; } = true;
		public bool GSV { get; set; } = true;
	}

	public class GalileoSentences
	{
		public bool GGA { get; set; } = true;
		public bool GNS { get; set; } = true;
		public bool GSA { get; set; } = true;
		public bool GSV { get; set; } = true;
		public bool RMC { get; set; } = true;
		public bool VTG { get; set; } = true;
	}

	public class BeiDouSentences
	{
		public bool GSA { get; set; } = true;
		public bool GSV { get; set; } = true;
	}

	public class Rs232Settings
	{
		/// <summary>
		/// All serial port options default to off, and pin 9 to 0.
		/// </summary>
		public bool RS232Port { get; set; }
		public bool RS232SignalsEnabledDuringDeviceSleep { get; set; }
		public int ConfigurePin9AsInputOrPowerSupply { get; set; }
		public bool DisablePowerSupplyDuringDeviceSleep { get; set; }
	}

	public class MiscSettings
	{
		public bool AutomaticallyPrepareBatteriesForLongTermStorage { get; set; }
	}

	public class UpdateSettings
	{
		/// <summary>
		/// The only Update option, on by default.
		/// </summary>
		public bool CheckForUpdatesAutomatically { get; set; } = true;
	}
}
