using System;
using System.IO.Ports;
using System.Management;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ST1AppSetDefaults
{
	/// <summary>
	/// Shared serial transport for the modem models. It holds one raw Win32 handle and sends AT
	/// commands as "AT" + command + CRLF.
	/// </summary>
	abstract class GnssBaseModel
	{
		public const string LineEnding = "\r\n";
		public const string ATcmd = "AT";
		internal const int INVALID_HANDLE_VALUE = -1;

		/// <summary>
		/// INVALID_HANDLE_VALUE (-1) marks the closed state. Every read or write path checks for it
		/// or relies on it.
		/// </summary>
		internal IntPtr hComPort;

		internal GnssBaseModel()
		{
			hComPort = (IntPtr)INVALID_HANDLE_VALUE;
		}

		/// <summary>
		/// The finalizer closes the handle if the owner did not, so a dropped model does not keep
		/// the COM port locked.
		/// </summary>
		~GnssBaseModel()
		{
			CloseComPort();
		}

		public void CloseComPort()
		{
			if (hComPort != (IntPtr)INVALID_HANDLE_VALUE)
			{
				Native.CloseHandle(hComPort);
				hComPort = (IntPtr)INVALID_HANDLE_VALUE;
			}
		}

		public bool OpenComPort()
		{
			// The "\\.\" prefix lets CreateFile open ports above COM9. If WMI found no port, the
			// name lacks "COM" and the method fails early.
			string strComPort = @"\\.\" + GetGNSSComPort(GnssDescription);
			if (strComPort.Contains("COM") == false)
				return false;

			// Share mode 0 opens the port exclusively. A second open fails until the handle is
			// closed.
			hComPort = Native.CreateFile(strComPort, Native.GENERIC_READ | Native.GENERIC_WRITE, 0, IntPtr.Zero, Native.OPEN_EXISTING, 0, IntPtr.Zero);
			if (hComPort == (IntPtr)INVALID_HANDLE_VALUE)
			{
				return false;
			}

			// Each 1-byte read waits at most 10 × 1 + 50 = 60 ms in total, and at most 50 ms
			// between bytes. A silent modem therefore makes ReadFile return 0 bytes rather than
			// block.
			Native.COMMTIMEOUTS timeouts = new Native.COMMTIMEOUTS();
			timeouts.ReadIntervalTimeout = 50;
			timeouts.ReadTotalTimeoutConstant = 50;
			timeouts.ReadTotalTimeoutMultiplier = 10;
			timeouts.WriteTotalTimeoutConstant = 50;
			timeouts.WriteTotalTimeoutMultiplier = 10;
			if (!Native.SetCommTimeouts(hComPort, ref timeouts))
			{
				return false;
			}

			// Discards any stale output left from before the open, so the first read belongs to
			// the next command.
			Native.PurgeComm(hComPort, Native.PURGE_TXABORT | Native.PURGE_RXABORT | Native.PURGE_TXCLEAR | Native.PURGE_RXCLEAR);

			return true;
		}

		public string GetGNSSComPort(string Description)
		{
			string ComPort = "";
			try
			{
				ManagementObjectSearcher Searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_POTSModem ");
				ManagementObjectCollection Collection = Searcher.Get();
				foreach (ManagementObject WmiObject in Collection)
				{
					// Matches the entry by a substring of its description and returns its
					// AttachedTo value, such as "COM5". If nothing matches, it returns an empty
					// string.
					if ((string)WmiObject["Status"] == "OK" && WmiObject["Description"].ToString().Contains(Description))
						ComPort = WmiObject["AttachedTo"].ToString();
					WmiObject.Dispose();
				}
				Collection.Dispose();
				Searcher.Dispose();
			}
			catch (Exception) { }
			return ComPort;
		}

		/// <summary>
		/// Sends "AT" + query and returns the last line that contains var. It returns "" on write
		/// failure, on a closed port, or when no line matched.
		/// </summary>
		internal string GetSetting(string query, string var)
		{
			string str;
			string reply = "";
			int attemptCounter = 0;

			if (hComPort == (IntPtr)INVALID_HANDLE_VALUE)
				return "";

			try
			{
				uint dwBytesWritten;
				byte[] osBuffer = Encoding.ASCII.GetBytes(ATcmd + query + LineEnding);
				if (false == Native.WriteFile(hComPort, osBuffer, (uint)osBuffer.Length, out dwBytesWritten, IntPtr.Zero) || dwBytesWritten != osBuffer.Length)
				{
					return "";
				}

				// Loop until the query returns OK or a recognized error, or until "attemptCounter"-many reads
				// came back empty or with another line. A line holding the requested value is kept as the reply.
				while (attemptCounter < 4)
				{
					str = ComReadLine();        // will likely end with a timeout

					if (str.StartsWith("OK") || str.Contains("ERROR"))
					{
						break; // querry returned an error, no reason to continue
					}
					else if (str.Contains(var))
					{
						reply = str;        // got what we wanted, keep it
					}
					else
					{
						Thread.Sleep(250);      // no response or another line, wait a bit then retry
						attemptCounter++;
					}
				}
			}
			catch (Exception) { }
			return reply;
		}

		/// <summary>
		/// Reads one byte at a time until a line ending or a read timeout. A timeout returns
		/// whatever was collected, possibly a partial line.
		/// </summary>
		internal string ComReadLine()
		{
			// Warning: Strip \r globally, in this case we can find stray \r values
			byte[] rBuffer = new byte[1];
			string rStr = "";
			bool bContinue = true;

			if (hComPort == (IntPtr)INVALID_HANDLE_VALUE)
				return "";

			do
			{
				uint dwBytesRead;
				if (false == Native.ReadFile(hComPort, rBuffer, (uint)rBuffer.Length, out dwBytesRead, IntPtr.Zero))
				{
					return "";
				}

				if (dwBytesRead == 0)
					break;  // timeout (slow response or no response at all)

				// Each byte is mapped straight to a char, which assumes ASCII replies.
				rStr += Convert.ToChar(rBuffer[0]).ToString();

				// This is checked before the plain CRLF case, so a "\r\r\n" ending is removed
				// whole instead of leaving a trailing "\r".
				if (rStr.EndsWith("\r\r\n"))
				{
					rStr = rStr.Remove(rStr.Length - "\r\r\n".Length, "\r\r\n".Length);
					bContinue = false;
				}
				else if (rStr.EndsWith(GnssBaseModel.LineEnding))
				{
					rStr = rStr.Remove(rStr.Length - GnssBaseModel.LineEnding.Length, GnssBaseModel.LineEnding.Length);
					// An empty line does not end the read. Reading continues to the next non-empty
					// line or to a timeout.
					if (rStr.Length > 0)       // a blank line is echo'd before the requested info
						bContinue = false;
				}
			} while (bContinue == true);

			return rStr;
		}

		/// <summary>
		/// Returns true only on a line starting with "OK". Any other non-error line, including an
		/// echo or an empty timeout, uses up one of the four attempts.
		/// </summary>
		internal bool SendCommand(string command)
		{
			int attemptCounter = 0;
			try
			{
				string s;
				uint dwBytesWritten;
				byte[] osBuffer = Encoding.ASCII.GetBytes(ATcmd + command + LineEnding);
				if (false == Native.WriteFile(hComPort, osBuffer, (uint)osBuffer.Length, out dwBytesWritten, IntPtr.Zero) || dwBytesWritten != osBuffer.Length)
				{
					return false;
				}

				// Loop until we get the standard OK response or an ERROR or we timeout trying
				while (attemptCounter < 4)
				{
					s = ComReadLine();
					if (s.StartsWith("OK"))
						return true;
					else if (s.Contains("ERROR"))
					{
						return false;
					}
					else
					{
						Thread.Sleep(250);      // no response, wait a bit then retry
						attemptCounter++;
					}
				}
			}
			catch (Exception) { }
			return false;
		}

		public abstract string GnssDescription { get; }
		public abstract string ModuleType { get; }
		public abstract string ResetCommand { get; }
		public abstract bool ReadSettings();
		public abstract bool AreGnssSettingsAtDefault();
		public abstract bool SetDefaults();
	}
}
