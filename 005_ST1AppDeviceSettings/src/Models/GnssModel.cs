/*
 * Finds which supported cellular module is present and enabled through a WMI modem query, builds
 * the matching module-specific model and exposes that model's per-constellation sentence flags to
 * a view model. The constructor starts with every module-specific checkbox hidden and the Update
 * and OK buttons disabled. It then detects the module, shows the checkboxes that module supports,
 * opens its COM port and reads the current settings. Every sentence property,
 * AreGnssSettingsAtDefault and SetDefaults forward to baseModel and fall back to false or do
 * nothing when no module was found. ResetModem runs on a BackgroundWorker, reports progress from 0
 * to 100 and leaves the port reopened with fresh settings when it succeeds.
 */
using System;
using System.ComponentModel;
using System.Management;
using System.Threading;
using System.Windows;
using ST1AppDeviceSettings.ViewModels;

namespace ST1AppDeviceSettings.Models
{
    class GnssModel
    {
        /// <summary>
        /// The view model that the ErrorText and ModemNeedsReset setters notify; the constructor
        /// assigns it first because any later ErrorText assignment dereferences it.
        /// </summary>
        internal GnssViewModel _gvm;

        internal enum MODULE_TYPE
        {
            None = 0,
            EM06 = 1,
            EM7411 = 2
        }

        /// <summary>
        /// Set once in the constructor from GetGNSSType; None means baseModel stays null.
        /// </summary>
        internal readonly MODULE_TYPE moduleType;
        /// <summary>
        /// Null when no supported module was detected, which is why each forwarding property below
        /// checks it before use.
        /// </summary>
        internal readonly GnssBaseModel baseModel;

        /// <summary>
        /// Backing field; assign through ErrorText instead so the view model is told to refresh.
        /// </summary>
        internal string _errorText;

        // Modem needs a reset
        internal bool _modemNeedsReset;

        // Visibility flags for sentences/talkers.  Defaults are for an unknown module type.
        internal System.Windows.Visibility _beiDouVisibility;
        internal System.Windows.Visibility _galileoGgaVisibility;
        internal System.Windows.Visibility _galileoGsaVisibility;
        internal System.Windows.Visibility _galileoRmcVisibility;
        internal System.Windows.Visibility _galileoVtgVisibility;
        internal System.Windows.Visibility _galileoGnsVisibility;

        // Are Update and OK buttons enabled?
        internal bool _gnssButtonsEnabled;

        /// <summary>
        /// Order matters: defaults first, then detection, then the port and the settings read, so
        /// an early return for an unknown module leaves everything hidden, disabled and without an
        /// error message.
        /// </summary>
        internal GnssModel(GnssViewModel gvm)
        {
            _gvm = gvm;

            _errorText = "";
            _modemNeedsReset = false;

            _beiDouVisibility = Visibility.Collapsed;

            _galileoGgaVisibility = Visibility.Collapsed;
            _galileoGsaVisibility = Visibility.Collapsed;
            _galileoRmcVisibility = Visibility.Collapsed;
            _galileoVtgVisibility = Visibility.Collapsed;
            _galileoGnsVisibility = Visibility.Collapsed;

            _gnssButtonsEnabled = false;

            // Returns None when the WMI query fails as well as when nothing matches, so
            // construction never throws from detection.
            moduleType = GetGNSSType();

            // Instantiate proper subclass instance and read values
            switch (moduleType)
            {
                case MODULE_TYPE.EM06:
                    baseModel = new GnssEm06Model(this);
                    _beiDouVisibility = Visibility.Visible;
                    break;
                case MODULE_TYPE.EM7411:
                    baseModel = new GnssEm7411Model(this);
                    _galileoGgaVisibility = Visibility.Visible;
                    _galileoGsaVisibility = Visibility.Visible;
                    _galileoRmcVisibility = Visibility.Visible;
                    _galileoVtgVisibility = Visibility.Visible;
                    _galileoGnsVisibility = Visibility.Visible;
                    break;

                // Returning here skips the port open and the settings read; GnssModelText then
                // shows the error string in place of a module type.
                case MODULE_TYPE.None:
                default:
                    baseModel = null;
                    return;
            }

            // Settings are read only when the port opened, and the buttons are enabled only when
            // both steps succeed; either failure leaves them disabled with an error message.
            if (baseModel.OpenComPort())
            {
                if (baseModel.ReadSettings())
                {
                    _gnssButtonsEnabled = true;
                }
                else
                {
                    ErrorText = Translations.Translate(Translations.StringGnssErrorReadingSettings);
                }
            }
            else
            {
                ErrorText = Translations.Translate(Translations.StringGnssConnectionStatus) +
                    Translations.Translate(Translations.StringGnssDisconnected);
            }
        }

        //
        // Determine if the EM06 or EM7411 module is present and enabled
        //
        internal MODULE_TYPE GetGNSSType()
        {
            // Stays None if no enabled modem's description matches or if the query throws.
            var devType = MODULE_TYPE.None;
            ManagementObjectSearcher moSearch = null;
            ManagementObjectCollection mObjCol = null;
            try
            {
                moSearch = new ManagementObjectSearcher(@"root\CIMV2",
                    "SELECT * FROM Win32_POTSModem");
                mObjCol = moSearch.Get();
                foreach (var md in mObjCol)
                {
                    // Devices whose Status is not "OK" are skipped, including those with a null
                    // Status, since a null string never equals "OK".
                    if ((string)md["Status"] != "OK")
                    {
                        md.Dispose();
                        continue;
                    }
                    // The first enabled device whose description contains either marker wins and
                    // ends the loop; the EM06 marker is tested before the EM7411 marker on the
                    // same device.
                    var desc = md["Description"].ToString();
                    if (desc.Contains(GnssEm06Model.GNSS_DESCRIPTION))
                    {
                        devType = MODULE_TYPE.EM06;
                        md.Dispose();
                        break;
                    }
                    if (desc.Contains(GnssEm7411Model.GNSS_DESCRIPTION))
                    {
                        devType = MODULE_TYPE.EM7411;
                        md.Dispose();
                        break;
                    }

                    md.Dispose();
                }

                mObjCol.Dispose();
                moSearch.Dispose();
            }
            catch // WMI query error
            {
            }
            finally
            {
                // The null-conditional calls cover the case where the searcher or the collection
                // was never assigned because the query threw first.
                mObjCol?.Dispose();
                moSearch?.Dispose();
            }

            return devType;
        }

        /// <summary>
        /// Translated label followed by the base model's module type, or followed by the translated
        /// error word when no module was detected.
        /// </summary>
        internal string GnssModelText
        {
            get
            {
                if (baseModel != null)
                {
                    return Translations.Translate(Translations.StringGnssModel) + baseModel.ModuleType;
                }
                else
                {
                    return Translations.Translate(Translations.StringGnssModel) +
                        Translations.Translate(Translations.StringError);
                }
            }
        }

        /// <summary>
        /// Every assignment, even to the same text, calls the view model so the shown message
        /// updates.
        /// </summary>
        internal string ErrorText
        {
            get => _errorText;
            set
            {
                _errorText = value;
                _gvm.UpdateErrorText();
            }
        }

        /// <summary>
        /// Every assignment asks the view model to recompute the reset button's visibility from
        /// ResetModemButtonVisibility.
        /// </summary>
        internal bool ModemNeedsReset
        {
            get => _modemNeedsReset;
            set
            {
                _modemNeedsReset = value;
                _gvm.UpdateResetModemButtonVisibility();
            }
        }

        // Reset the modem using the AT command in a background task.  If everything works,
        // then reopen the COM port.
        internal bool ResetModem(BackgroundWorker worker)
        {
            // Declared outside the loops because the value left after the first loop, 80, sets the
            // next progress report to 81.
            int i;
            bool modemWakeupSucceeded = false;

            // Update progress
            worker.ReportProgress(0);

            // Send the reset command
            if (!baseModel.SendCommand(baseModel.ResetCommand))
            {
                // A failed send returns at once while the port is still open.
                ErrorText = Translations.Translate(Translations.StringErrorSendingModemResetCommand);
                return false;
            }

            // Close the port
            baseModel.CloseComPort();
            // The disconnected status stays visible through the wait and is cleared only after
            // settings are read again.
            ErrorText = Translations.Translate(Translations.StringGnssConnectionStatus)
                + Translations.Translate(Translations.StringGnssDisconnected);

            // Wait 40 seconds (80 loops) before trying to open the port, updating the GUI
            // on each loop
            for (i = 0; i < 80; i++)
            {
                // Reports 1 through 80, one step per 500 ms, over 40 seconds.
                worker.ReportProgress(1 + i);
                Thread.Sleep(500);
            }

            worker.ReportProgress(1 + i);

            // Give another 30 seconds (60 loops) to wake up the modem.
            for (i = 0; !modemWakeupSucceeded && (i < 60); i++)
            {
                // Caps progress at 98 so that 99 and 100 are kept for the final steps; for example
                // i = 17 reports 98, and from i = 18 on no report is made.
                if (81 + i < 99)
                {
                    worker.ReportProgress(81 + i);
                }

                // Up to 60 open attempts 500 ms apart, about 30 seconds; the loop stops at the
                // first success.
                modemWakeupSucceeded = baseModel.OpenComPort();
                if (modemWakeupSucceeded)
                {
                    break;
                }

                Thread.Sleep(500);
            }

            if (!modemWakeupSucceeded)
            {
                ErrorText = Translations.Translate(Translations.StringErrorModemTimeout);
                return false;
            }

            worker.ReportProgress(99);

            // Settings are re-read after the reset so the flags reflect the module's current
            // state; success clears the error text.
            if (!baseModel.ReadSettings())
            {
                ErrorText = Translations.Translate(Translations.StringGnssErrorReadingSettings);
                return false;
            }
            else
            {
                ErrorText = "";
            }

            worker.ReportProgress(100);
            return true;
        }

        // Should we display the reset modem button?
        internal System.Windows.Visibility ResetModemButtonVisibility =>
            ModemNeedsReset ? Visibility.Visible : Visibility.Collapsed;

        // Should we enable the BeiDou checkboxes?
        internal System.Windows.Visibility BeiDouVisibility => _beiDouVisibility;

        // Which Galileo checkboxes should be enabled
        internal System.Windows.Visibility GalileoGgaVisibility => _galileoGgaVisibility;
        internal System.Windows.Visibility GalileoGsaVisibility => _galileoGsaVisibility;
        internal System.Windows.Visibility GalileoRmcVisibility => _galileoRmcVisibility;
        internal System.Windows.Visibility GalileoVtgVisibility => _galileoVtgVisibility;
        internal System.Windows.Visibility GalileoGnsVisibility => _galileoGnsVisibility;

        /// <summary>
        /// True only when the constructor opened the port and read settings; ResetModem does not
        /// change it.
        /// </summary>
        internal bool GnssButtonsEnabled => _gnssButtonsEnabled;

        // GPS flags
        public bool GpsGgaSentence
        {
            // Every sentence property follows this pattern: the getter reads false and the setter
            // ignores the value when no module was detected.
            get => baseModel != null && baseModel.GpsGgaSentence;
            set
            {
                if (baseModel != null)
                    baseModel.GpsGgaSentence = value;
            }
        }
        public bool GpsGsaSentence
        {
            get => baseModel != null && baseModel.GpsGsaSentence;
            set
            {
                if (baseModel != null)
                    baseModel.GpsGsaSentence = value;
            }
        }
        public bool GpsGsvSentence
        {
            get => baseModel != null && baseModel.GpsGsvSentence;
            set
            {
                if (baseModel != null)
                    baseModel.GpsGsvSentence = value;
            }
        }
        public bool GpsRmcSentence
        {
            get => baseModel != null && baseModel.GpsRmcSentence;
            set
            {
                if (baseModel != null)
                    baseModel.GpsRmcSentence = value;
            }
        }
        public bool GpsVtgSentence
        {
            get => baseModel != null && baseModel.GpsVtgSentence;
            set
            {
                if (baseModel != null)
                    baseModel.GpsVtgSentence = value;
            }
        }

        // GLONASS flags
        public bool GlonassGnsSentence
        {
            get => baseModel != null && baseModel.GlonassGnsSentence;
            set
            {
                if (baseModel != null)
                    baseModel.GlonassGnsSentence = value;
            }
        }
        public bool GlonassGsaSentence
        {
            get => baseModel != null && baseModel.GlonassGsaSentence;
            set
            {
                if (baseModel != null)
                    baseModel.GlonassGsaSentence = value;
            }
        }
        public bool GlonassGsvSentence
        {
            get => baseModel != null && baseModel.GlonassGsvSentence;
            set
            {
                if (baseModel != null)
                    baseModel.GlonassGsvSentence = value;
            }
        }

        // Galileo flags
        public bool GalileoGgaSentence
        {
            get => baseModel != null && baseModel.GalileoGgaSentence;
            set
            {
                if (baseModel != null)
                    baseModel.GalileoGgaSentence = value;
            }
        }
        public bool GalileoGsaSentence
        {
            get => baseModel != null && baseModel.GalileoGsaSentence;
            set
            {
                if (baseModel != null)
                    baseModel.GalileoGsaSentence = value;
            }
        }
        public bool GalileoGsvSentence
        {
            get => baseModel != null && baseModel.GalileoGsvSentence;
            set
            {
                if (baseModel != null)
                    baseModel.GalileoGsvSentence = value;
            }
        }
        public bool GalileoRmcSentence
        {
            get => baseModel != null && baseModel.GalileoRmcSentence;
            set
            {
                if (baseModel != null)
                    baseModel.GalileoRmcSentence = value;
            }
        }
        public bool GalileoVtgSentence
        {
            get => baseModel != null && baseModel.GalileoVtgSentence;
            set
            {
                if (baseModel != null)
                    baseModel.GalileoVtgSentence = value;
            }
        }
        public bool GalileoGnsSentence
        {
            get => baseModel != null && baseModel.GalileoGnsSentence;
            set
            {
                if (baseModel != null)
                    baseModel.GalileoGnsSentence = value;
            }
        }

        // BeiDou flags
        public bool BeiDouGsaSentence
        {
            get => baseModel != null && baseModel.BeiDouGsaSentence;
            set
            {
                if (baseModel != null)
                    baseModel.BeiDouGsaSentence = value;
            }
        }
        public bool BeiDouGsvSentence
        {
            get => baseModel != null && baseModel.BeiDouGsvSentence;
            set
            {
                if (baseModel != null)
                    baseModel.BeiDouGsvSentence = value;
            }
        }

        /// <summary>
        /// Reports false when no module was detected, so a missing module never counts as being at
        /// default.
        /// </summary>
        public bool AreGnssSettingsAtDefault()
        {
            return baseModel != null && baseModel.AreGnssSettingsAtDefault();
        }
        /// <summary>
        /// Does nothing when no module was detected.
        /// </summary>
        public void SetDefaults()
        {
            if (baseModel != null)
            {
                baseModel.SetDefaults();
            }
        }
    }
}
