/*
 * Reads and writes the modem's GNSS configuration through +QGPSCFG commands. It keeps two sets of
 * values: a baseline last read from the modem, and a parallel set of requested "_NEW" values.
 * ReadSettings loads both sets through Em06ReadSettings, which makes five queries via
 * GetEm06Setting and turns the gnssconfig code into three enable flags. Each sentence property
 * flips one bit in a per-constellation mask and calls UpdateModuleSettings. That method, on a
 * worker task, writes four NMEA masks and the gnssconfig code, reads them all back, and reports
 * through the shared model's ErrorText and ModemNeedsReset. Until ReadSettings succeeds, both
 * value sets hold zeros.
 */
using System;
using System.Threading.Tasks;
using static ST1AppDeviceSettings.Native;
using static ST1AppDeviceSettings.Utilities;

namespace ST1AppDeviceSettings.Models
{
    /// <summary>
    /// Keeps the GPS, GLONASS, Galileo and BeiDou sentence masks as four separate integers, each
    /// with its own bit numbering starting at 1, because each constellation's mask is written with
    /// its own +QGPSCFG parameter.
    /// </summary>
    class GnssEm06Model : GnssBaseModel
    {
        public static readonly string GNSS_DESCRIPTION = "Quectel USB Modem";

        /// <summary>
        /// Commands are built as QGPSCFG + "=" + parameter, which queries, or with "," + value
        /// added, which writes; for example QGPSCFG + "=" + GPSNMEATYPE + "," + 31 gives
        /// +QGPSCFG="gpsnmeatype",31.
        /// </summary>
        public const string QGPSCFG = "+QGPSCFG";
        /// <summary>
        /// The parameter names carry their double quotes inside the string, so they are sent quoted
        /// and also form the quoted reply prefix that GetEm06Setting looks for.
        /// </summary>
        internal const string GNSSCONFIG = "\"gnssconfig\"";
        public const string GPSNMEATYPE = "\"gpsnmeatype\"";
        public const string GLONASSNMEATYPE = "\"glonassnmeatype\"";
        public const string GALILEONMEATYPE = "\"galileonmeatype\"";
        public const string BEIDOUNMEATYPE = "\"beidounmeatype\"";
        /// <summary>
        /// Exposed only through ResetCommand; this class does not send it itself.
        /// </summary>
        public const string RESET = "+cfun=1,1";

        /// <summary>
        /// GPS sentences use bits 1 to 16, so all five together give GPS_MASK = 31.
        /// </summary>
        internal const int GPS_GGA_MASK = 1;
        internal const int GPS_RMC_MASK = 2;
        internal const int GPS_GSV_MASK = 4;
        internal const int GPS_GSA_MASK = 8;
        internal const int GPS_VTG_MASK = 16;
        internal const int GPS_MASK = (GPS_GGA_MASK | GPS_RMC_MASK | GPS_GSV_MASK | GPS_GSA_MASK | GPS_VTG_MASK);

        /// <summary>
        /// GLONASS numbering restarts at 1, so GLONASS_GSV_MASK has the same value as GPS_GGA_MASK;
        /// a mask means something only in its own field. GLONASS_MASK is 7.
        /// </summary>
        internal const int GLONASS_GSV_MASK = 1;
        internal const int GLONASS_GSA_MASK = 2;
        internal const int GLONASS_GNS_MASK = 4;
        internal const int GLONASS_MASK = (GLONASS_GSV_MASK | GLONASS_GSA_MASK | GLONASS_GNS_MASK);

        /// <summary>
        /// Galileo has a single sentence bit here, so its mask is only ever 0 or 1.
        /// </summary>
        internal const int GALILEO_GSV_MASK = 1;
        internal const int GALILEO_MASK = (GALILEO_GSV_MASK);

        /// <summary>
        /// BeiDou uses bits 1 and 2, giving BEIDOU_MASK = 3.
        /// </summary>
        internal const int BEIDOU_GSA_MASK = 1;
        internal const int BEIDOU_GSV_MASK = 2;
        internal const int BEIDOU_MASK = (BEIDOU_GSA_MASK | BEIDOU_GSV_MASK);

        /// <summary>
        /// Baseline values, set only by ReadSettings. UpdateModuleSettings compares the request
        /// against them to decide ModemNeedsReset and leaves them unchanged.
        /// </summary>
        internal bool _glonassEnabled;
        internal bool _galileoEnabled;
        internal bool _beiDouEnabled;
        internal int _gpsNmeaSettings;
        internal int _glonassNmeaSettings;
        internal int _galileoNmeaSettings;
        internal int _beiDouNmeaSettings;

        /// <summary>
        /// Requested values: the properties read and change these, UpdateModuleSettings writes them
        /// to the modem, and ReadSettings resets them to the baseline.
        /// </summary>
        internal bool _glonassEnabled_NEW;
        internal bool _galileoEnabled_NEW;
        internal bool _beiDouEnabled_NEW;
        internal int _gpsNmeaSettings_NEW;
        internal int _glonassNmeaSettings_NEW;
        internal int _galileoNmeaSettings_NEW;
        internal int _beiDouNmeaSettings_NEW;

        public override string GnssDescription { get => GNSS_DESCRIPTION; }
        public override string ModuleType { get => "Quectel EM06"; }
        public override string ResetCommand { get => RESET; }

        /// <summary>
        /// These initializers turn every sentence on, but the constructor always replaces them with
        /// values taken from DefaultSettings.
        /// </summary>
        internal int _defaultGpsMask = (GPS_GGA_MASK | GPS_GSA_MASK | GPS_GSV_MASK | GPS_RMC_MASK | GPS_VTG_MASK);
        internal int _defaultGlonassMask = (GLONASS_GNS_MASK | GLONASS_GSA_MASK | GLONASS_GSV_MASK);
        internal int _defaultGalileoMask = (GALILEO_GSV_MASK);
        internal int _defaultBeiDouMask = (BEIDOU_GSA_MASK | BEIDOU_GSV_MASK);

        /// <summary>
        /// UpdateModuleSettings runs each update on its own task; this lock makes overlapping runs
        /// take turns, so one run's writes and read-back do not interleave with another's.
        /// </summary>
        private Object _updateModuleLock = new Object();

        /// <summary>
        /// Each default mask is built by OR-ing the bit of every sentence enabled in
        /// DefaultSettings. For example, GPS with only GGA and RMC on gives 1 | 2 = 3, and all off
        /// gives 0. Both value sets start zeroed.
        /// </summary>
        internal GnssEm06Model(GnssModel gm) : base(gm)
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

            _defaultGalileoMask = DefaultSettings.Settings.GNSS.GalileoSentences.GSV ? GALILEO_GSV_MASK : 0;

            _defaultBeiDouMask = (DefaultSettings.Settings.GNSS.BeiDouSentences.GSA ? BEIDOU_GSA_MASK : 0) |
                                    (DefaultSettings.Settings.GNSS.BeiDouSentences.GSV ? BEIDOU_GSV_MASK : 0);

            _glonassEnabled = false;
            _galileoEnabled = false;
            _beiDouEnabled = false;
            _gpsNmeaSettings = 0;
            _glonassNmeaSettings = 0;
            _galileoNmeaSettings = 0;
            _beiDouNmeaSettings = 0;

            _glonassEnabled_NEW = false;
            _galileoEnabled_NEW = false;
            _beiDouEnabled_NEW = false;
            _gpsNmeaSettings_NEW = 0;
            _glonassNmeaSettings_NEW = 0;
            _galileoNmeaSettings_NEW = 0;
            _beiDouNmeaSettings_NEW = 0;
        }

        /// <summary>
        /// Passes GetSetting the query and the expected reply prefix (type followed by a comma); an
        /// empty result counts as failure. Parses the field after the first comma, so a reply
        /// "\"gpsnmeatype\",31" splits into two pieces and yields 31. Returns -1 when there is no
        /// reply, no second field, or a field that is not an integer.
        /// </summary>
        internal int GetEm06Setting(string type)
        {
            string text = GetSetting(QGPSCFG + "=" + type, type + ",");

            if (text.Equals(""))
                return -1;

            int value;

            try
            {
                // Index 1 is the text between the first and second comma; any later fields are
                // ignored. A reply without a comma throws here and ends up as -1.
                value = Convert.ToInt32(text.Split(',')[1]);
            }
            catch
            {
                return -1;
            }

            return value;
        }

        /// <summary>
        /// Queries gnssconfig and then the four NMEA masks, stopping at the first failure. Every
        /// output is set to false or 0 first, so a failed read returns the values parsed so far
        /// plus zeros for the rest.
        /// </summary>
        internal bool Em06ReadSettings(
                                out bool glonassEnabled,
                                out bool galileoEnabled,
                                out bool beiDouEnabled,
                                out int gpsNmeaSettings,
                                out int glonassNmeaSettings,
                                out int galileoNmeaSettings,
                                out int beiDouNmeaSettings
        )
        {
            glonassEnabled = false;
            galileoEnabled = false;
            beiDouEnabled = false;
            gpsNmeaSettings = 0;
            glonassNmeaSettings = 0;
            galileoNmeaSettings = 0;
            beiDouNmeaSettings = 0;

            int gnssConfig = GetEm06Setting(GNSSCONFIG);
            if (gnssConfig == -1)
                return false;

            gpsNmeaSettings = GetEm06Setting(GPSNMEATYPE);
            if (gpsNmeaSettings == -1)
                return false;
            glonassNmeaSettings = GetEm06Setting(GLONASSNMEATYPE);
            if (glonassNmeaSettings == -1)
                return false;
            galileoNmeaSettings = GetEm06Setting(GALILEONMEATYPE);
            if (galileoNmeaSettings == -1)
                return false;
            beiDouNmeaSettings = GetEm06Setting(BEIDOUNMEATYPE);
            if (beiDouNmeaSettings == -1)
                return false;

            // Maps the gnssconfig code to the three flags; this is the inverse of the chain in
            // UpdateModuleSettings. Codes 0 to 6 are the only ones accepted. Any other code
            // returns false even though the four masks are already stored in the outputs. For
            // example, code 3 gives GLONASS on, BeiDou off and Galileo on.
            switch (gnssConfig)
            {
                default:
                    return false;


                case 0:         //all systems disabled
                    glonassEnabled = false;
                    beiDouEnabled = false;
                    galileoEnabled = false;
                    break;

                case 1:         //GPS+GLONASS+BeiDou+Gailieo
                    glonassEnabled = true;
                    beiDouEnabled = true;
                    galileoEnabled = true;
                    break;

                case 2:         //GPS+GLONASS+BeiDou
                    glonassEnabled = true;
                    beiDouEnabled = true;
                    galileoEnabled = false;
                    break;

                case 3:         //GPS+GLONASS+Gailieo
                    glonassEnabled = true;
                    beiDouEnabled = false;
                    galileoEnabled = true;
                    break;

                case 4:         //GPS+GLONASS
                    glonassEnabled = true;
                    beiDouEnabled = false;
                    galileoEnabled = false;
                    break;

                case 5:         //GPS+BeiDou+Gailieo
                    glonassEnabled = false;
                    beiDouEnabled = true;
                    galileoEnabled = true;
                    break;

                case 6:         //GPS+Gailieo
                    glonassEnabled = false;
                    beiDouEnabled = false;
                    galileoEnabled = true;
                    break;
            }


            return true;
        }

        /// <summary>
        /// The out arguments bind directly to the baseline fields. A failed read therefore leaves
        /// the baseline zeroed or partly filled and the _NEW copies untouched. On success the
        /// request is set equal to the baseline, so nothing is pending.
        /// </summary>
        public override bool ReadSettings()
        {
            if (Em06ReadSettings(
                                out _glonassEnabled,
                                out _galileoEnabled,
                                out _beiDouEnabled,
                                out _gpsNmeaSettings,
                                out _glonassNmeaSettings,
                                out _galileoNmeaSettings,
                                out _beiDouNmeaSettings
                ) == false)
                return false;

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
        /// As an async void method it returns to the setter or SetDefaults at once and cannot be
        /// awaited. The outcome appears only in _gm.ErrorText and _gm.ModemNeedsReset. Each run
        /// sends whatever the _NEW fields hold when it gets the lock, so every property change
        /// causes a full rewrite of all five values.
        /// </summary>
        internal async void UpdateModuleSettings()
        {
            await Task.Run(() =>
            {
                lock (_updateModuleLock)
                {
                    // ErrorText is cleared first so the read-back below runs only when this run's
                    // writes all succeeded. Each failed write sets the write-error text and
                    // returns, and the commands sent before it stay applied on the modem.
                    _gm.ErrorText = "";

                    //enable NMEA sentences per constellation
                    //gps
                    if (SendCommand(QGPSCFG + "=" + GPSNMEATYPE + "," + _gpsNmeaSettings_NEW) == false)
                    {
                        _gm.ErrorText = Translations.Translate(Translations.StringGnssErrorWritingSettings);
                        return;
                    }

                    //glonass
                    if (SendCommand(QGPSCFG + "=" + GLONASSNMEATYPE + "," + _glonassNmeaSettings_NEW) == false)
                    {
                        _gm.ErrorText = Translations.Translate(Translations.StringGnssErrorWritingSettings);
                        return;
                    }

                    //galileo
                    if (SendCommand(QGPSCFG + "=" + GALILEONMEATYPE + "," + _galileoNmeaSettings_NEW) == false)
                    {
                        _gm.ErrorText = Translations.Translate(Translations.StringGnssErrorWritingSettings);
                        return;
                    }

                    //Beidou
                    if (SendCommand(QGPSCFG + "=" + BEIDOUNMEATYPE + "," + _beiDouNmeaSettings_NEW) == false)
                    {
                        _gm.ErrorText = Translations.Translate(Translations.StringGnssErrorWritingSettings);
                        return;
                    }

                    //enable constellations
                    int gnssMask;
                    // Turns the three flags into a gnssconfig code. For example, GLONASS on,
                    // BeiDou off and Galileo on gives 3. Only seven of the eight combinations have
                    // a code. GLONASS off, BeiDou on and Galileo off falls to the else branch,
                    // which sets the write-error text after the four NMEA masks have already been
                    // written.
                    if (_glonassEnabled_NEW == false && _beiDouEnabled_NEW == false && _galileoEnabled_NEW == false)
                        gnssMask = 0;   //nothing enabled (but writing to modem will cause a modem reset)
                    else if (_glonassEnabled_NEW == true && _beiDouEnabled_NEW == true && _galileoEnabled_NEW == true)
                        gnssMask = 1;   //GPS+GLONASS+BeiDou+Gailieo
                    else if (_glonassEnabled_NEW == true && _beiDouEnabled_NEW == true && _galileoEnabled_NEW == false)
                        gnssMask = 2;   //GPS+GLONASS+BeiDou
                    else if (_glonassEnabled_NEW == true && _beiDouEnabled_NEW == false && _galileoEnabled_NEW == true)
                        gnssMask = 3;   //GPS+GLONASS+Gailieo
                    else if (_glonassEnabled_NEW == true && _beiDouEnabled_NEW == false && _galileoEnabled_NEW == false)
                        gnssMask = 4;   //GPS+GLONASS
                    else if (_glonassEnabled_NEW == false && _beiDouEnabled_NEW == true && _galileoEnabled_NEW == true)
                        gnssMask = 5;   //GPS+BeiDou+Gailieo
                    else if (_glonassEnabled_NEW == false && _beiDouEnabled_NEW == false && _galileoEnabled_NEW == true)
                        gnssMask = 6;   //GPS+Gailieo
                    else
                    {
                        _gm.ErrorText = Translations.Translate(Translations.StringGnssErrorWritingSettings);
                        return;
                    }

                    // The constellation code is written last, after all four sentence masks.
                    if (SendCommand(QGPSCFG + "=" + GNSSCONFIG + "," + gnssMask) == false)
                    {
                        _gm.ErrorText = Translations.Translate(Translations.StringGnssErrorWritingSettings);
                        return;
                    }

                    //read back
                    if (_gm.ErrorText == "")
                    {
                        // Reads all seven values back and compares them with the request. A
                        // mismatch is reported as a write error, and a failed read as a read
                        // error.
                        if (Em06ReadSettings(
                                out bool glonassEnabled,
                                out bool galileoEnabled,
                                out bool beiDouEnabled,
                                out int gpsNmeaSettings,
                                out int glonassNmeaSettings,
                                out int galileoNmeaSettings,
                                out int beiDouNmeaSettings
                        ) == true)
                        {
                            if (
                                    (glonassEnabled == _glonassEnabled_NEW) &&
                                    (galileoEnabled == _galileoEnabled_NEW) &&
                                    (beiDouEnabled == _beiDouEnabled_NEW) &&
                                    (gpsNmeaSettings == _gpsNmeaSettings_NEW) &&
                                    (glonassNmeaSettings == _glonassNmeaSettings_NEW) &&
                                    (galileoNmeaSettings == _galileoNmeaSettings_NEW) &&
                                    (beiDouNmeaSettings == _beiDouNmeaSettings_NEW)
                               )
                            {
                                // After a verified write, a reset is needed when the request
                                // differs from the baseline. The baseline is not updated here, so
                                // ModemNeedsReset stays true after later writes until ReadSettings
                                // reloads it. For example, baseline GPS mask 31 and request 15
                                // give true, and setting 31 again gives false.
                                if (
                                        (_glonassEnabled_NEW == _glonassEnabled) &&
                                        (_galileoEnabled_NEW == _galileoEnabled) &&
                                        (_beiDouEnabled_NEW == _beiDouEnabled) &&
                                        (_gpsNmeaSettings_NEW == _gpsNmeaSettings) &&
                                        (_glonassNmeaSettings_NEW == _glonassNmeaSettings) &&
                                        (_galileoNmeaSettings_NEW == _galileoNmeaSettings) &&
                                        (_beiDouNmeaSettings_NEW == _beiDouNmeaSettings)
                                   )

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
            // Getters read the requested mask, so a change shows at once, before the write has
            // finished or even when it fails.
            get => (_gpsNmeaSettings_NEW & GPS_GGA_MASK) != 0;
            set
            {
                // Setting ORs the bit in and clearing ANDs with its complement, leaving the other
                // bits alone; for example, 31 with GSA (8) cleared gives 23. Then the whole
                // configuration is rewritten, not just this bit.
                _gpsNmeaSettings_NEW = value ? _gpsNmeaSettings_NEW | GPS_GGA_MASK : _gpsNmeaSettings_NEW & ~GPS_GGA_MASK;
                UpdateModuleSettings();
            }
        }

        public override bool GpsGsaSentence
        {
            get => (_gpsNmeaSettings_NEW & GPS_GSA_MASK) != 0;
            set
            {
                _gpsNmeaSettings_NEW = value ? _gpsNmeaSettings_NEW | GPS_GSA_MASK : _gpsNmeaSettings_NEW & ~GPS_GSA_MASK;
                UpdateModuleSettings();
            }
        }

        public override bool GpsGsvSentence
        {
            get => (_gpsNmeaSettings_NEW & GPS_GSV_MASK) != 0;
            set
            {
                _gpsNmeaSettings_NEW = value ? _gpsNmeaSettings_NEW | GPS_GSV_MASK : _gpsNmeaSettings_NEW & ~GPS_GSV_MASK;
                UpdateModuleSettings();
            }
        }

        public override bool GpsRmcSentence
        {
            get => (_gpsNmeaSettings_NEW & GPS_RMC_MASK) != 0;
            set
            {
                _gpsNmeaSettings_NEW = value ? _gpsNmeaSettings_NEW | GPS_RMC_MASK : _gpsNmeaSettings_NEW & ~GPS_RMC_MASK;
                UpdateModuleSettings();
            }
        }
        public override bool GpsVtgSentence
        {
            get => (_gpsNmeaSettings_NEW & GPS_VTG_MASK) != 0;
            set
            {
                _gpsNmeaSettings_NEW = value ? _gpsNmeaSettings_NEW | GPS_VTG_MASK : _gpsNmeaSettings_NEW & ~GPS_VTG_MASK;
                UpdateModuleSettings();
            }
        }

        //glonass
        public override bool GlonassGnsSentence
        {
            // GLONASS bits live in their own field, and these getters ignore _glonassEnabled_NEW.
            get => (_glonassNmeaSettings_NEW & GLONASS_GNS_MASK) != 0;
            set
            {
                _glonassNmeaSettings_NEW = value ? _glonassNmeaSettings_NEW | GLONASS_GNS_MASK : _glonassNmeaSettings_NEW & ~GLONASS_GNS_MASK;
                UpdateModuleSettings();
            }
        }
        public override bool GlonassGsaSentence
        {
            get => (_glonassNmeaSettings_NEW & GLONASS_GSA_MASK) != 0;
            set
            {
                _glonassNmeaSettings_NEW = value ? _glonassNmeaSettings_NEW | GLONASS_GSA_MASK : _glonassNmeaSettings_NEW & ~GLONASS_GSA_MASK;
                UpdateModuleSettings();
            }
        }
        public override bool GlonassGsvSentence
        {
            get => (_glonassNmeaSettings_NEW & GLONASS_GSV_MASK) != 0;
            set
            {
                _glonassNmeaSettings_NEW = value ? _glonassNmeaSettings_NEW | GLONASS_GSV_MASK : _glonassNmeaSettings_NEW & ~GLONASS_GSV_MASK;
                UpdateModuleSettings();
            }
        }

        //galileo
        public override bool GalileoGgaSentence { get => false; set { } }
        /// <summary>
        /// Galileo sentences other than GSV have no bit here: their getters return false and their
        /// setters neither store nor send anything.
        /// </summary>
        public override bool GalileoGsaSentence { get => false; set { } }
        public override bool GalileoGsvSentence
        {
            get => (_galileoNmeaSettings_NEW & GALILEO_GSV_MASK) != 0;
            set
            {
                _galileoNmeaSettings_NEW = value ? _galileoNmeaSettings_NEW | GALILEO_GSV_MASK : _galileoNmeaSettings_NEW & ~GALILEO_GSV_MASK;
                UpdateModuleSettings();
            }
        }
        public override bool GalileoRmcSentence { get => false; set { } }
        public override bool GalileoVtgSentence { get => false; set { } }
        public override bool GalileoGnsSentence { get => false; set { } }

        //beidou
        public override bool BeiDouGsaSentence
        {
            // BeiDou uses the same pattern on its own field, with bits 1 and 2.
            get => (_beiDouNmeaSettings_NEW & BEIDOU_GSA_MASK) != 0;
            set
            {
                _beiDouNmeaSettings_NEW = value ? _beiDouNmeaSettings_NEW | BEIDOU_GSA_MASK : _beiDouNmeaSettings_NEW & ~BEIDOU_GSA_MASK;
                UpdateModuleSettings();
            }
        }
        public override bool BeiDouGsvSentence
        {
            get => (_beiDouNmeaSettings_NEW & BEIDOU_GSV_MASK) != 0;
            set
            {
                _beiDouNmeaSettings_NEW = value ? _beiDouNmeaSettings_NEW | BEIDOU_GSV_MASK : _beiDouNmeaSettings_NEW & ~BEIDOU_GSV_MASK;
                UpdateModuleSettings();
            }
        }

        /// <summary>
        /// Default means all three constellations are requested on and every requested mask equals
        /// its configured default. The baseline is not consulted, so this can be true while the
        /// write is still pending or has failed.
        /// </summary>
        public override bool AreGnssSettingsAtDefault()
        {
            if (
                    _glonassEnabled_NEW != true ||
                    _galileoEnabled_NEW != true ||
                    _beiDouEnabled_NEW != true ||
       
                    _defaultGpsMask != _gpsNmeaSettings_NEW ||
                    _defaultGlonassMask != _glonassNmeaSettings_NEW ||
                    _defaultGalileoMask != _galileoNmeaSettings_NEW ||
                    _defaultBeiDouMask != _beiDouNmeaSettings_NEW
               )
                return false;

            return true;
        }

        /// <summary>
        /// Requests every constellation plus the configured default masks and writes them in one
        /// UpdateModuleSettings run. AreGnssSettingsAtDefault returns true immediately afterward,
        /// before the write finishes.
        /// </summary>
        public override void SetDefaults()
        {
            _glonassEnabled_NEW = true;
            _galileoEnabled_NEW = true;
            _beiDouEnabled_NEW = true;
            _gpsNmeaSettings_NEW = _defaultGpsMask;
            _glonassNmeaSettings_NEW = _defaultGlonassMask;
            _galileoNmeaSettings_NEW = _defaultGalileoMask;
            _beiDouNmeaSettings_NEW = _defaultBeiDouMask;

            UpdateModuleSettings();
        }
    }
}
