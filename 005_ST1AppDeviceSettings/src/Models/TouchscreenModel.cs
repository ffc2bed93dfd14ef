/*
 * Opens a native touch driver and keeps a touchscreen view model in step with it. The constructor
 * gets the driver handle, reads the LCD id and the loaded touch profile, and sets the view model's
 * status text, button state and current profile. Later calls use the same handle and lcdId to read
 * resource profile versions and to load a new profile, with progress reported through a
 * BackgroundWorker. Version strings are read by position: "S", a three-character type prefix, a
 * two-digit LCD id, then a three-digit version number.
 */
using System;
using System.ComponentModel;
using System.Text;
using ST1AppDeviceSettings.ViewModels;

namespace ST1AppDeviceSettings.Models
{
    internal class TouchscreenModel
    {
        internal readonly TouchscreenViewModel _tsvm;
        /// <summary>
        /// Holds INVALID_HANDLE_VALUE until the driver is opened and again after the finalizer
        /// runs; every Native call in this class passes it.
        /// </summary>
        internal IntPtr hTouchDriver;
        internal byte lcdId;

        internal TouchscreenModel(TouchscreenViewModel tsvm)
        {
            // Set before the try so that, if GetTouchDriverHandle throws, the finalizer sees an
            // invalid handle and skips the close.
            hTouchDriver = (IntPtr)Native.INVALID_HANDLE_VALUE;

            try
            {
                // Default state is invalid, reading resource will use lcdId 0xFF that must be accepted on all platforms
                lcdId = 0xff;
                _tsvm = tsvm;

                hTouchDriver = Native.GetTouchDriverHandle();
                if ((IntPtr)Native.INVALID_HANDLE_VALUE == hTouchDriver)
                {
                    // Failure to find driver, disable buttons
                    _tsvm.TouchscreenInfoText = Translations.Translate(Translations.StringTouchscreenErrorGettingDriver);
                    _tsvm.TouchProfileButtonsEnabled = false;
                    return;
                }

            }
            catch
            {
                // Failure to open driver
                _tsvm.TouchscreenInfoText = Translations.Translate(Translations.StringTouchscreenErrorGettingDriver);
                _tsvm.TouchProfileButtonsEnabled = false;
                return;
            }

            // The buttons are enabled once a handle exists, even if the LCD id or profile reads
            // below fail.
            _tsvm.TouchProfileButtonsEnabled = true;

            // Get LCD and it's ID
            byte id;
            // On failure lcdId stays 0xff, whose "D2" form is "255"; a two-character substring can
            // never equal that, so the profile checks below report a wrong LCD id.
            if (Native.GetLcdId(hTouchDriver, out id))
            {
                lcdId = id;
            }
 
            // Check touchscreen controller firmware
            StringBuilder loadedProfileVersion = new StringBuilder(12);
            if (Native.GetLoadedTouchProfileVersion(hTouchDriver, loadedProfileVersion, (UInt32)loadedProfileVersion.Capacity))
            {
                Native.TouchProfileType type;

                if (Native.GetLoadedTouchProfileType(hTouchDriver, out type))
                {
                    string stype = loadedProfileVersion.ToString();
                    // With lcdId 7, a version string whose characters 4 and 5 are "07" is
                    // accepted, and its type and text become the current profile.
                    if (stype.StartsWith("S") && stype.Substring(4, 2).Equals(lcdId.ToString("D2")))
                    {
                        _tsvm.CurrentTouchProfileType = type;
                        _tsvm.CurrentTouchProfile = loadedProfileVersion.ToString();
                    }
                    else
                    {
                        _tsvm.TouchscreenInfoText = Translations.Translate(Translations.StringTouchscreenErrorWrongLcdId);
                    }
                }
                else
                {
                    _tsvm.TouchscreenInfoText = Translations.Translate(Translations.StringTouchscreenErrorWrongLcdId);
                }
            }
            else
            {
                _tsvm.TouchscreenInfoText = Translations.Translate(Translations.StringTouchscreenErrorReadingFromDriver);
            }
        }

        internal const string softLcdId1 = "S";

        /// <summary>
        /// The handle is closed only here, so it stays open until the model is collected; resetting
        /// it stops a second close.
        /// </summary>
        ~TouchscreenModel()
        {
            if ((IntPtr)Native.INVALID_HANDLE_VALUE != hTouchDriver)
            {
                Native.CloseTouchDriverHandle(hTouchDriver);
                hTouchDriver = (IntPtr)Native.INVALID_HANDLE_VALUE;
            }

        }

        /// <summary>
        /// Returns the version text reported by the driver for this type and lcdId, or an empty
        /// string if the call fails or throws; the capacity of 12 bounds what the driver may write.
        /// </summary>
        internal string GetResourceProfileVersionFullString(Native.TouchProfileType type)
        {
            try
            {
                StringBuilder sbProfileVersion = new StringBuilder(12);
                // Passes the display's LCD id, or 0xff when it could not be read.
                if (!Native.GetTouchProfileVersion(hTouchDriver, lcdId, type, sbProfileVersion, (uint)sbProfileVersion.Capacity))
                {
                    return "";
                }

                return sbProfileVersion.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Example: with lcdId 3, the string "S" + the type's prefix + "03" + "015" yields 15. An
        /// empty string, another prefix, another LCD id, a type above 5 or an unparsable number
        /// gives -1.
        /// </summary>
        internal int GetResourceProfileVersion(Native.TouchProfileType type)
        {
            try
            {
                string fullVersionString = GetResourceProfileVersionFullString(type);

                if ("" == fullVersionString)
                {
                    return -1;
                }

                if (!fullVersionString.StartsWith(softLcdId1)) return -1;
                // The type indexes the prefix table, so values above 5 are rejected before the
                // lookup.
                if ((uint)type > 5u) return -1;
                string versionPrefixForGivenType = Native.TOUCH_PROFILE_VERSION_PREFIX_BY_TYPE[(int)type];
                if (!fullVersionString.Substring(1, 3).Equals(versionPrefixForGivenType)) return -1;
                if (!fullVersionString.Substring(4, 2).Equals(lcdId.ToString("D2"))) return -1;

                return int.Parse(fullVersionString.Substring(6, 3));
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns true only when the load succeeds and the re-read version matches this LCD id.
        /// Only CurrentTouchProfile is updated, not CurrentTouchProfileType.
        /// </summary>
        internal bool UpdateTouchProfile(Native.TouchProfileType profileType, BackgroundWorker worker)
        {
            try
            {
                TouchCallback cb = TouchprogressCallback;
                if (!Native.LoadTouchProfile(hTouchDriver, profileType, worker, cb))
                {
                    return false;
                }
                StringBuilder loadedProfileVersion = new StringBuilder(12);
                // A failed re-read after a load disables the buttons, which the constructor's read
                // failure does not do.
                if (!Native.GetLoadedTouchProfileVersion(hTouchDriver, loadedProfileVersion, (UInt32)loadedProfileVersion.Capacity))
                {
                    _tsvm.TouchscreenInfoText = Translations.Translate(Translations.StringTouchscreenErrorReadingFromDriver);
                    _tsvm.TouchProfileButtonsEnabled = false;
                    return false;
                }

                string sProfileVersion = loadedProfileVersion.ToString();
                if (sProfileVersion.StartsWith("S") && sProfileVersion.Substring(4, 2).Equals(lcdId.ToString("D2")))
                {
                    _tsvm.CurrentTouchProfile = loadedProfileVersion.ToString();
                }
                else
                {
                    _tsvm.TouchscreenInfoText = Translations.Translate(Translations.StringTouchscreenErrorWrongLcdId);
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Passes driver progress to the worker's ProgressChanged event. ReportProgress throws
        /// unless the worker has WorkerReportsProgress set.
        /// </summary>
        internal void TouchprogressCallback(BackgroundWorker worker, int progress)
        {
            worker.ReportProgress(progress);
        }
    }
}
