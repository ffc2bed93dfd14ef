using System;
using System.Management;
using System.Text;
using System.Threading;

namespace ST1AppDeviceSettings.Models
{
	/// <summary>
	/// Common base for positioning modules: owns the serial port handle and the AT command
	/// exchange. Subclasses supply the device description, reset command and NMEA sentence
	/// switches.
	/// </summary>
	abstract class GnssBaseModel
	{
		public const string LineEnding = "\r\n";
		public const string ATcmd = "AT";

		internal GnssModel _gm;
		internal IntPtr hComPort;

		public abstract string GnssDescription { get; }
		public abstract string ModuleType { get; }
		public abstract string ResetCommand { get; }

		public abstract bool ReadSettings();

		//
		// NMEA Sentence control
		//
		public abstract bool GpsGgaSentence { get; set; }
		public abstract bool GpsGsaSentence { get; set; }
		public abstract bool GpsGsvSentence { get; set; }
		public abstract bool GpsRmcSentence { get; set; }
		public abstract bool GpsVtgSentence { get; set; }
		public abstract bool GlonassGnsSentence { get; set; }
		public abstract bool GlonassGsaSentence { get; set; }
		public abstract bool GlonassGsvSentence { get; set; }
		public abstract bool GalileoGgaSentence { get; set; }
		public abstract bool GalileoGsaSentence { get; set; }
		public abstract bool GalileoGsvSentence { get; set; }
		public abstract bool GalileoRmcSentence { get; set; }
		public abstract bool GalileoVtgSentence { get; set; }
		public abstract bool GalileoGnsSentence { get; set; }
		public abstract bool BeiDouGsaSentence { get; set; }
		public abstract bool BeiDouGsvSentence { get; set; }

		public abstract bool AreGnssSettingsAtDefault();
		public abstract void SetDefaults();

		internal GnssBaseModel(GnssModel gm)
		{
			_gm = gm;
			hComPort = (IntPtr)Native.INVALID_HANDLE_VALUE;
		}

		/// <summary>
		/// The finalizer closes the port if the owner never called CloseComPort.
		/// </summary>
		~GnssBaseModel()
		{
			CloseComPort();
		}

		// Close the opened COM port
		public void CloseComPort()
		{
			if (hComPort != (IntPtr)Native.INVALID_HANDLE_VALUE)
			{
				Native.CloseHandle(hComPort);
				hComPort = (IntPtr)Native.INVALID_HANDLE_VALUE;
			}
		}

		// Opens access to the COM port
		public bool OpenComPort()
		{
			// The "\\.\" prefix is needed so CreateFile accepts COM ports above COM9. If no port
			// is found the path is just the prefix, and the "COM" check rejects it.
			string GNSSComPort = "\\\\.\\" + GetGNSSComPort(GnssDescription);
			if (!GNSSComPort.Contains("COM"))
				return false;

			// Create comm
			hComPort = Native.CreateFile(
				GNSSComPort,
				Native.GENERIC_READ | Native.GENERIC_WRITE,
				0,
				IntPtr.Zero,
				Native.OPEN_EXISTING,
				0,
				IntPtr.Zero);

			if (hComPort == (IntPtr)Native.INVALID_HANDLE_VALUE)
				return false; // can't connect

			// Port connected, now do some setup
			Native.COMMTIMEOUTS ct = new Native.COMMTIMEOUTS()
			{
				ReadIntervalTimeout = 50,
				ReadTotalTimeoutConstant = 50,
				ReadTotalTimeoutMultiplier = 10,
				WriteTotalTimeoutConstant = 50,
				WriteTotalTimeoutMultiplier = 10,
			};

			// Reads return 50 ms after the last byte or at most 50 ms + 10 ms per byte requested,
			// so a silent module yields zero bytes instead of blocking.
			if (!Native.SetCommTimeouts(hComPort, ref ct))
				return false;
			const uint dwPurgeFlags = Native.PURGE_TXABORT | Native.PURGE_RXABORT | Native.PURGE_TXCLEAR | Native.PURGE_RXCLEAR;
			// Discards stale bytes so the first reply read belongs to the first command sent.
			Native.PurgeComm(hComPort, dwPurgeFlags);
			return true;
		}

		// Returns the COM port the module is attached to, or "" when not found
		public string GetGNSSComPort(string Description)
		{
			string ComPort = "";

			// Redefined this string comparison on 5/16/16 after an upgrade to FTDI drivers broke it
			try
			{
				ManagementObjectSearcher ComPortSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_POTSModem ");
				ManagementObjectCollection ComPortSearches = ComPortSearcher.Get();

				foreach (ManagementObject ComPort_ in ComPortSearches)
				{
					// Only modems with Status "OK" whose description contains the module text
					// match; the first match wins.
					if (((string)ComPort_["Status"] == "OK") && ComPort_["Description"].ToString().Contains(Description))
					{
						ComPort = ComPort_["AttachedTo"].ToString();
						ComPort_.Dispose();
						break;
					}
					ComPort_.Dispose();
				}
				ComPortSearches.Dispose();
				ComPortSearcher.Dispose();
			}
			catch
			{
			}
			return ComPort;
		}

		//
		// Module manipulation functions
		//
		internal string GetSetting(string query, string var)
		{
			const int nMax = 4;
			string str;
			string rslt = "";
			int nCount = 0;

			if (hComPort == (IntPtr)Native.INVALID_HANDLE_VALUE)
				return "";

			try
			{
				// Send query
				Byte[] lrQuery = Encoding.ASCII.GetBytes(ATcmd + query + LineEnding);
				UInt32 BytesWritten;
				if (!Native.WriteFile(hComPort, lrQuery, (UInt32)lrQuery.Length, out BytesWritten, IntPtr.Zero))
					return "";
				if (BytesWritten != lrQuery.Length)
					return "";

				// Read answer
				do
				{
					// See if there's another line there, if so, it's the answer we want
					str = ComReadLine();
					if ((str.StartsWith("OK")) || (str.Contains("ERROR")))
					{
						// No more lines to read
						break;
					}
					else if (str.Contains(var))
					{
						// This is the line we want
						rslt = str;
					}
					else
					{
						// No answer or another line: maybe we've sent too many queries
						Thread.Sleep(250);
						nCount++;
					}
				} while (nCount < nMax);
			}
			catch
			{
			}
			return rslt;
		}

		internal string ComReadLine()
		{
			Byte[] Byte2Read = new Byte[1];
			string str = "";
			bool bStillReading = true;

			if (hComPort == (IntPtr)Native.INVALID_HANDLE_VALUE)
				return "";

			do
			{
				UInt32 BytesRead;
				if (!Native.ReadFile(hComPort, Byte2Read, 1, out BytesRead, IntPtr.Zero))
					return "";
				if (BytesRead == 0)
					// No more data to read (end of hFile, might have timed out, etc.)
					break;
				str += Convert.ToChar(Byte2Read[0]);

				// Check for line ending
				if (str.EndsWith("\r\r\n"))
				{
					str = str.Remove((str.Length - "\r\r\n".Length), "\r\r\n".Length);
					bStillReading = false;
				}
				else if (str.EndsWith(LineEnding))
				{
					str = str.Remove((str.Length - LineEnding.Length), LineEnding.Length);
					// Lose empty lines
					if (str.Length > 0)
						bStillReading = false;
				}
			} while (bStillReading);

			return str;
		}

		internal bool SendCommand(string command)
		{
			const int nMax = 4;
			int nCount = 0;

			try
			{
				// Send command
				Byte[] lrQuery = Encoding.ASCII.GetBytes(ATcmd + command + LineEnding);
				uint dwWritten;
				if (!Native.WriteFile(hComPort, lrQuery, (UInt32)lrQuery.Length, out dwWritten, IntPtr.Zero))
					return false;
				if ((long)dwWritten != lrQuery.Length)
					return false;

				// Read answer
				do
				{
					// See if there's another line there, if so, it's the answer we want
					string str = ComReadLine();
					// Each unrecognized or empty line costs 250 ms, and after 4 such lines the
					// command counts as failed.
					if (str.StartsWith("OK"))
						return true;
					else if (str.Contains("ERROR"))
						return false;
					System.Threading.Thread.Sleep(250);
					nCount++;
				} while (nCount < nMax);
			}
			catch
			{
			}
			return false;
		}
	}
}
