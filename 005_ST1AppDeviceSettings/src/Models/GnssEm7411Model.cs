/*
 * Reads and writes the modem's GNSS configuration through "!" commands. All sentences of all
 * constellations are held in one hexadecimal bit mask, alongside GLONASS and Galileo enable flags.
 * ReadSettings fills the baseline fields and their "_NEW" copies through Em7411ReadSettings, which
 * queries the mask and calls GetGNSSConfig to parse the multi-line constellation reply straight
 * from the COM port. Each sentence property flips one mask bit and calls UpdateModuleSettings.
 * That method, on a worker task, writes the mask, derives and writes the flags, reads everything
 * back, and reports through the shared model's ErrorText and ModemNeedsReset. BeiDou sentences are
 * fixed off.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using static ST1AppDeviceSettings.Native;
using static ST1AppDeviceSettings.Utilities;

namespace ST1AppDeviceSettings.Models
{
    /// <summary>
    /// Bits are unique across constellations so that a single integer can hold every sentence
    /// setting.
    /// </summary>
    class GnssEm7411Model : GnssBaseModel
    {
        public static readonly string GNSS_DESCRIPTION = "Sierra Wireless";

        /// <summary>
        /// Sent with "?" to query, or with "=" and the mask in hex to set; the query reply is found
        /// by the prefix "!GPSNMEASENTENCE:".
        /// </summary>
        internal const string GPSNMEASENTENCE = "!GPSNMEASENTENCE";
        internal const string GNSSCONFIG = "!GNSSCONFIG";
        /// <summary>
        /// Exposed only through ResetCommand; this class does not send it itself.
        /// </summary>
        internal const string RESET = "!reset";

        /// <summary>
        /// GPS uses the lowest five bits, so GPS_MASK is 0x1F.
        /// </summary>
        internal const int GPS_GGA_MASK = 0x01;
        internal const int GPS_RMC_MASK = 0x02;
        internal const int GPS_GSV_MASK = 0x04;
        internal const int GPS_GSA_MASK = 0x08;
        internal const int GPS_VTG_MASK = 0x10;
        internal const int GPS_MASK = (GPS_GGA_MASK | GPS_RMC_MASK | GPS_GSV_MASK | GPS_GSA_MASK | GPS_VTG_MASK);

        /// <summary>
        /// GLONASS uses 0x40, 0x80 and 0x100, so GLONASS_MASK is 0x1C0.
        /// </summary>
        internal const int GLONASS_GSV_MASK = 0x40;
        internal const int GLONASS_GSA_MASK = 0x80;
        internal const int GLONASS_GNS_MASK = 0x100;
        internal const int GLONASS_MASK = (GLONASS_GSV_MASK | GLONASS_GSA_MASK | GLONASS_GNS_MASK);

        /// <summary>
        /// Galileo bits are not contiguous; together they give GALILEO_MASK = 0x49E00.
        /// </summary>
        internal const int GALILEO_RMC_MASK = 0x200;
        internal const int GALILEO_GSV_MASK = 0x400;
        internal const int GALILEO_GSA_MASK = 0x800;
        internal const int GALILEO_VTG_MASK = 0x1000;
        internal const int GALILEO_GGA_MASK = 0x8000;
        internal const int GALILEO_GNS_MASK = 0x40000;
        internal const int GALILEO_MASK = (GALILEO_GSV_MASK | GALILEO_GSA_MASK | GALILEO_RMC_MASK | GALILEO_VTG_MASK | GALILEO_GGA_MASK | GALILEO_GNS_MASK);

        /// <summary>
        /// Baseline values, set only by ReadSettings and used by UpdateModuleSettings to decide
        /// ModemNeedsReset.
        /// </summary>
        internal int _nmeaSettings;
        internal bool _glonassEnabled;
        internal bool _galileoEnabled;
        /// <summary>
        /// Requested values. The sentence setters change only the mask; the two flags are
        /// recomputed from the mask bits in UpdateModuleSettings.
        /// </summary>
        internal int _nmeaSettings_NEW;
        internal bool _glonassEnabled_NEW;
        internal bool _galileoEnabled_NEW;

        public override string GnssDescription { get => GNSS_DESCRIPTION; }
        public override string ModuleType { get => "Sierra Wireless EM7411"; }
        public override string ResetCommand { get => RESET; }

        internal int _defaultGpsMask = (GPS_GGA_MASK | GPS_GSA_MASK | GPS_GSV_MASK | GPS_RMC_MASK | GPS_VTG_MASK);
        internal int _defaultGlonassMask = (GLONASS_GNS_MASK | GLONASS_GSA_MASK | GLONASS_GSV_MASK);
        internal int _defaultGalileoMask = (GALILEO_GGA_MASK | GALILEO_GNS_MASK | GALILEO_GSA_MASK | GALILEO_GSV_MASK | GALILEO_RMC_MASK | GALILEO_VTG_MASK);

        private Object _updateModuleLock = new Object();

        /// <summary>
        /// Replaces the all-on initializers with masks built from DefaultSettings; for example,
        /// Galileo with only GGA and GSV on gives 0x8000 | 0x400 = 0x8400.
        /// </summary>
        internal GnssEm7411Model(GnssModel gm) : base(gm)
        {
            // set up default masks
            _defaultGpsMask = (DefaultSettings.Settings.GNSS.GpsSentences.GGA ? GPS_GGA_MASK : 0) |
                                (DefaultSettings.Settings.GNSS.GpsSentences.GSA ? GPS_GSA_MASK : 0) |
                                (DefaultSettings.Settings.GNSS.GpsSentences.GSV ? GPS_GSV_MASK : 0) |
                                (DefaultSettings.Settings.GNSS.GpsSentences.RMC ? GPS_RMC_MASK : 0) |
                                (DefaultSettings.Settings.GNSS.GpsSentences.VTG ? GPS_VTG_MASK : 0);

            _defaultGlonassMask = (DefaultSettings.Settings.GNSS.GlonassSentences.GNS ? GLONASS_GNS_MASK : 0) |
                                    (DefaultSettings.Settings.GNSS.GlonassSentences.GSA ? GLONASS_GSA_MASK : 0) |
                                    (DefaultSettings.Settings.GNSS.GlonassSentences.GSV ? GLONASS_GSV_MASK : 0);

            _defaultGalileoMask = (DefaultSettings.Settings.GNSS.GalileoSentences.GGA ? GALILEO_GGA_MASK : 0) |
                                    (DefaultSettings.Settings.GNSS.GalileoSentences.GNS ? GALILEO_GNS_MASK : 0) |
                                    (DefaultSettings.Settings.GNSS.GalileoSentences.GSA ? GALILEO_GSA_MASK : 0) |
                                    (DefaultSettings.Settings.GNSS.GalileoSentences.GSV ? GALILEO_GSV_MASK : 0) |
                                    (DefaultSettings.Settings.GNSS.GalileoSentences.RMC ? GALILEO_RMC_MASK : 0) |
                                    (DefaultSettings.Settings.GNSS.GalileoSentences.VTG ? GALILEO_VTG_MASK : 0);

            _nmeaSettings = 0;
            _glonassEnabled = false;
            _galileoEnabled = false;

            _nmeaSettings_NEW = 0;
            _glonassEnabled_NEW = false;
            _galileoEnabled_NEW = false;
        }

        /// <summary>
        /// Parses the word after the first space of the mask reply as hex, so "!GPSNMEASENTENCE:
        /// 1DF" yields 0x1DF = 479. It then reads the constellation flags through GetGNSSConfig. On
        /// failure it returns false, possibly with the mask already filled in.
        /// </summary>
        internal bool Em7411ReadSettings(out int nmeaSettings, out bool glonassEnabled, out bool galileoEnabled)
        {
            nmeaSettings = 0;
            glonassEnabled = false;
            galileoEnabled = false;

            string response = GetSetting(GPSNMEASENTENCE + "?", GPSNMEASENTENCE + ":");

            if (response.Equals(""))
                return false;

            //Parse response for nmeaSettings
            try
            {
                // A reply without a space, or with a word that is not hex, throws and is reported
                // as false.
                string text = response.Split(' ')[1];
                nmeaSettings = Convert.ToInt32(text, 16);
            }
            catch
            {
                return false;
            }

            // Each flag is true when its digit is nonzero; null means the constellation reply
            // could not be read.
            int[] constellationSettings = GetGNSSConfig();

            if (constellationSettings == null)
                return false;

            glonassEnabled = (constellationSettings[0] != 0);
            galileoEnabled = (constellationSettings[1] != 0);


            return true;
        }

        /// <summary>
        /// The out arguments bind directly to the baseline fields, so a failed read can leave them
        /// changed while the _NEW copies stay as they were.
        /// </summary>
        public override bool ReadSettings()
        {
            if (Em7411ReadSettings(out _nmeaSettings, out _glonassEnabled, out _galileoEnabled) == false) 
                return false;

            _nmeaSettings_NEW = _nmeaSettings;
            _glonassEnabled_NEW = _glonassEnabled;
            _galileoEnabled_NEW = _galileoEnabled;

            return true;
        }


        /// <summary>
        /// Writes the query and reads its reply line by line with WriteFile and ComReadLine.
        /// Returns { GLONASS digit, Galileo digit }, or null when no port is open, the write falls
        /// short, ERROR arrives, or either line is missing.
        /// </summary>
        internal int[] GetGNSSConfig()
        {
            // Only empty reads count toward this limit; each one sleeps 250 ms, so four empty
            // reads end the wait. Other unrecognized lines do not count.
            const int MAX_RESPONSE_LINES = 4;

            string response;
            int[] values = new int[2] { 0, 0 };
            int responseCount = 0;
            bool glonass = false;
            bool gal = false;

            //see if we have a connection, otherwise return empty
            if (hComPort == (IntPtr)INVALID_HANDLE_VALUE)
                return null;

            try
            {
                byte[] cmdBytes;

                // The command is written raw, so the "AT" prefix and the CR LF terminator are
                // added here.
                cmdBytes = Encoding.ASCII.GetBytes("AT" + GNSSCONFIG + "?" + "\r\n");

                // A partial write is treated the same as a failed one.
                if (WriteFile(hComPort, cmdBytes, (UInt32)cmdBytes.Length, out UInt32 bytesWritten, IntPtr.Zero) == false || bytesWritten != cmdBytes.Length)
                    return null;

                while (responseCount < MAX_RESPONSE_LINES)
                {
                    response = ComReadLine();
                    if (response.Contains("GLONASS"))
                    {
                        // Only the last character is parsed, so the value must be a single digit;
                        // a line ending in 1 gives 1. A non-digit throws, and the empty catch ends
                        // the loop.
                        values[0] = Convert.ToInt32(response.Substring(response.Length - 1, 1));
                        glonass = true;
                    }
                    else if (response.Contains("GAL"))
                    {
                        values[1] = Convert.ToInt32(response.Substring(response.Length - 1, 1));
                        gal = true;
                    }
                    else if (response.StartsWith("OK"))
                    {
                        // OK ends the loop, but the result is still rejected below unless both
                        // lines were seen.
                        break;
                    }
                    else if (response.Contains("ERROR"))
                    {
                        return null;
                    }
                    else if (response.Equals(""))
                    {
                        Thread.Sleep(250);
                        ++responseCount;
                    }
                }
            }
            catch
            {
            }

            // Both constellation lines must have been parsed, whether the loop ended on OK, on the
            // limit or on an exception.
            if ((glonass == false) || (gal == false))
                return null;

            return values;
        }

        /// <summary>
        /// Same pattern as the other model: async void, serialized by the lock, with the outcome
        /// reported only through _gm.
        /// </summary>
        internal async void UpdateModuleSettings()
        {
            await Task.Run(() =>
            {
                lock (_updateModuleLock)
                {
                    // ErrorText is cleared so the read-back runs only when both writes succeeded;
                    // the mask is written before the flags.
                    _gm.ErrorText = "";

                    //enable NMEA sentences per constellation
                    if (SendCommand(GPSNMEASENTENCE + "=" + _nmeaSettings_NEW.ToString("X")))
                    {
                        //enable constellations
                        _glonassEnabled_NEW = ((_nmeaSettings_NEW & GLONASS_MASK) != 0);
                        _galileoEnabled_NEW = ((_nmeaSettings_NEW & GALILEO_MASK) != 0);

                        // Each flag is derived from the mask: a constellation is enabled when any
                        // of its bits is set, so clearing its last sentence disables it. For
                        // example, mask 0x1DF has GLONASS bits and no Galileo bits, so the command
                        // becomes "!GNSSCONFIG=1,1,0,0,0". The other fields are fixed.
                        if (SendCommand(GNSSCONFIG + "=1," + (_glonassEnabled_NEW ? "1" : "0") + ",0," + (_galileoEnabled_NEW ? "1" : "0") + ",0") == false)
                            _gm.ErrorText = Translations.Translate(Translations.StringGnssErrorWritingSettings);
                    }
                    else
                        _gm.ErrorText = Translations.Translate(Translations.StringGnssErrorWritingSettings);


                    //read back
                    if (_gm.ErrorText == "")
                    {
                        if (Em7411ReadSettings(out int nmeaSettings, out bool glonassEnabled, out bool galileoEnabled) == true)
                        {
                            // The read-back must match the request exactly, including the derived
                            // flags; otherwise the write is reported as failed.
                            if ((nmeaSettings == _nmeaSettings_NEW) && (glonassEnabled == _glonassEnabled_NEW) && (galileoEnabled == _galileoEnabled_NEW))
                            {
                                // A reset is flagged when the request differs from the baseline,
                                // which stays unchanged until ReadSettings.
                                if ((_glonassEnabled_NEW == _glonassEnabled) && (_galileoEnabled_NEW == _galileoEnabled) && (_nmeaSettings_NEW == _nmeaSettings))
                                    _gm.ModemNeedsReset = false;
                                else
                                    _gm.ModemNeedsReset = true;
                            }
                            else
                                _gm.ErrorText = Translations.Translate(Translations.StringGnssErrorWritingSettings);
                        }
                        else
                            _gm.ErrorText = Translations.Translate(Translations.StringGnssErrorReadingSettings);
                    }
                }
            });
        }



        //gps
        public override bool GpsGgaSentence
        {
            // GPS getters test only the mask bit. Setters OR the bit in or AND with its
            // complement, then rewrite everything.
            get => (_nmeaSettings_NEW & GPS_GGA_MASK) != 0;
            set
            {
                _nmeaSettings_NEW = value ? _nmeaSettings_NEW | GPS_GGA_MASK : _nmeaSettings_NEW & ~GPS_GGA_MASK;
                UpdateModuleSettings();
            }
        }

        public override bool GpsGsaSentence
        {
            get => (_nmeaSettings_NEW & GPS_GSA_MASK) != 0;
            set
            {
                _nmeaSettings_NEW = value ? _nmeaSettings_NEW | GPS_GSA_MASK : _nmeaSettings_NEW & ~GPS_GSA_MASK;
                UpdateModuleSettings();
            }
        }

        public override bool GpsGsvSentence
        {
            get => (_nmeaSettings_NEW & GPS_GSV_MASK) != 0;
            set
            {
                _nmeaSettings_NEW = value ? _nmeaSettings_NEW | GPS_GSV_MASK : _nmeaSettings_NEW & ~GPS_GSV_MASK;
                UpdateModuleSettings();
            }
        }

        public override bool GpsRmcSentence
        {
            get =>  (_nmeaSettings_NEW & GPS_RMC_MASK) != 0;
            set
            {
                _nmeaSettings_NEW = value ? _nmeaSettings_NEW | GPS_RMC_MASK : _nmeaSettings_NEW & ~GPS_RMC_MASK;
                UpdateModuleSettings();
            }
        }
        public override bool GpsVtgSentence
        {
            get => (_nmeaSettings_NEW & GPS_VTG_MASK) != 0;
            set
            {
                _nmeaSettings_NEW = value ? _nmeaSettings_NEW | GPS_VTG_MASK : _nmeaSettings_NEW & ~GPS_VTG_MASK;
                UpdateModuleSettings();
            }
        }

        //glonass
        public override bool GlonassGnsSentence
        {
            // GLONASS getters also require _glonassEnabled_NEW. After ReadSettings, a bit that is
            // set in the mask still reads false while the modem reports GLONASS disabled.
            get => _glonassEnabled_NEW && ((_nmeaSettings_NEW & GLONASS_GNS_MASK) != 0);
            set
            {
                _nmeaSettings_NEW = value ? _nmeaSettings_NEW | GLONASS_GNS_MASK : _nmeaSettings_NEW & ~GLONASS_GNS_MASK;
                UpdateModuleSettings();
            }
        }
        public override bool GlonassGsaSentence
        {
            get => _glonassEnabled_NEW && ((_nmeaSettings_NEW & GLONASS_GSA_MASK) != 0);
            set
            {
                _nmeaSettings_NEW = value ? _nmeaSettings_NEW | GLONASS_GSA_MASK : _nmeaSettings_NEW & ~GLONASS_GSA_MASK;
                UpdateModuleSettings();
            }
        }
        public override bool GlonassGsvSentence
        {
            get => _glonassEnabled_NEW && ((_nmeaSettings_NEW & GLONASS_GSV_MASK) != 0);
            set
            {
                _nmeaSettings_NEW = value ? _nmeaSettings_NEW | GLONASS_GSV_MASK : _nmeaSettings_NEW & ~GLONASS_GSV_MASK;
                UpdateModuleSettings();
            }
        }

        //galileo
        public override bool GalileoGgaSentence
        {
            // Galileo getters are gated on _galileoEnabled_NEW in the same way.
            get => _galileoEnabled_NEW && ((_nmeaSettings_NEW & GALILEO_GGA_MASK) != 0);
            set
            {
                _nmeaSettings_NEW = value ? _nmeaSettings_NEW | GALILEO_GGA_MASK : _nmeaSettings_NEW & ~GALILEO_GGA_MASK;
                UpdateModuleSettings();
            }
        }
        public override bool GalileoGsaSentence
        {
            get => _galileoEnabled_NEW && ((_nmeaSettings_NEW & GALILEO_GSA_MASK) != 0);
            set
            {
                _nmeaSettings_NEW = value ? _nmeaSettings_NEW | GALILEO_GSA_MASK : _nmeaSettings_NEW & ~GALILEO_GSA_MASK;
                UpdateModuleSettings();
            }
        }
        public override bool GalileoGsvSentence
        {
            get => _galileoEnabled_NEW && ((_nmeaSettings_NEW & GALILEO_GSV_MASK) != 0);
            set
            {
                _nmeaSettings_NEW = value ? _nmeaSettings_NEW | GALILEO_GSV_MASK : _nmeaSettings_NEW & ~GALILEO_GSV_MASK;
                UpdateModuleSettings();
            }
        }
        public override bool GalileoRmcSentence { 
            get => _galileoEnabled_NEW && ((_nmeaSettings_NEW & GALILEO_RMC_MASK) != 0);
            set
            {
                _nmeaSettings_NEW = value ? _nmeaSettings_NEW | GALILEO_RMC_MASK : _nmeaSettings_NEW & ~GALILEO_RMC_MASK;
                UpdateModuleSettings();
            }
        }
        public override bool GalileoVtgSentence
        {
            get => _galileoEnabled_NEW && ((_nmeaSettings_NEW & GALILEO_VTG_MASK) != 0);
            set
            {
                _nmeaSettings_NEW = value ? _nmeaSettings_NEW | GALILEO_VTG_MASK : _nmeaSettings_NEW & ~GALILEO_VTG_MASK;
                UpdateModuleSettings();
            }
        }
        public override bool GalileoGnsSentence
        {
            get => _galileoEnabled_NEW  && ((_nmeaSettings_NEW & GALILEO_GNS_MASK) != 0);
            set
            {
                _nmeaSettings_NEW = value ? _nmeaSettings_NEW | GALILEO_GNS_MASK : _nmeaSettings_NEW & ~GALILEO_GNS_MASK;
                UpdateModuleSettings();
            }
        }

        //beidou
        public override bool BeiDouGsaSentence { get => false; set { } }
        /// <summary>
        /// BeiDou is not configurable here: the getters return false and the setters are ignored.
        /// </summary>
        public override bool BeiDouGsvSentence { get => false; set { } }

        /// <summary>
        /// Default means the combined mask exactly equals the union of the three configured default
        /// masks and each system is enabled exactly when its default mask has a sentence.
        /// </summary>
        public override bool AreGnssSettingsAtDefault()
        {
            //in this case a constellation is enabled when any of its sentences is on by default
            if (((_defaultGpsMask | _defaultGlonassMask | _defaultGalileoMask) != _nmeaSettings_NEW) || 
                                (_glonassEnabled_NEW != (_defaultGlonassMask != 0)) || (_galileoEnabled_NEW != (_defaultGalileoMask != 0)))
                return false;

            return true;
        }

        public override void SetDefaults()
        {
            // The request mask is the union of the three defaults. The flags set true below are
            // recomputed from the mask by UpdateModuleSettings, so a default mask without GLONASS
            // bits ends with GLONASS disabled.
            _nmeaSettings_NEW = _defaultGpsMask | _defaultGlonassMask | _defaultGalileoMask;
            _glonassEnabled_NEW = true;
            _galileoEnabled_NEW = true;

            UpdateModuleSettings();
        }
    }
}
