/*
 * Applies touchscreen settings: it maps a numeric profile setting to a driver profile type, writes
 * the edge-swipe policy to the registry, then opens the touchscreen driver through the native DLL.
 * It compares the loaded profile's type and version with the version available for the requested
 * type, and loads a profile only when they differ or cannot be compared. The driver handle is
 * opened once per call and closed in a finally block. The result is true when the profile was
 * already current or the load succeeded.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace ST1AppSetDefaults
{

    internal class Touch
    {
        internal static class NativeMethods
        {
            public static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
            /// <summary>
            /// Members 0 to 5 are numbered in the same order that UpdateTouchProfile maps settings
            /// 0 to 5, and Error sits apart at 0xff.
            /// </summary>
            internal enum TouchProfileType
            {
                FingerStylus,
                Finger,
                Stylus,
                Glove,
                WetFinger,
                WetStylus,
                Error = 0xff,
            }

            [DllImport("ST1DllTouchscreen.dll")]
            internal static extern void CloseTouchDriverHandle(IntPtr hTouchDriver);

            [DllImport("ST1DllTouchscreen.dll")]
            internal static extern IntPtr GetTouchDriverHandle();

            [DllImport("ST1DllTouchscreen.dll")]
            internal static extern bool GetLcdId(IntPtr hTouchDriver, out byte id);

            [DllImport("ST1DllTouchscreen.dll", CharSet = CharSet.Unicode)]
            internal static extern bool GetLoadedTouchProfileVersion(IntPtr hTouchDriver, StringBuilder pVersion, uint versionLength);

            [DllImport("ST1DllTouchscreen.dll")]
            internal static extern bool GetLoadedTouchProfileType(IntPtr hTouchDriver, out TouchProfileType pType);

            [DllImport("ST1DllTouchscreen.dll", CharSet = CharSet.Unicode)]
            internal static extern bool GetTouchProfileVersion(IntPtr hTouchDriver, byte lcdId, TouchProfileType type,
                StringBuilder pVersion,
                uint versionLength);

            [DllImport("ST1DllTouchscreen.dll")]
            internal static extern bool LoadTouchProfile(IntPtr hTouchDriver, TouchProfileType type, IntPtr lpParam, IntPtr pCallback);
        }
        
        internal readonly Log _log;

        public Touch(Log log)
        {
            _log = log;
        }

        internal bool UpdateTouchProfile(Touchscreen touchscreenSettings)
        {
            NativeMethods.TouchProfileType type;
            // For example, a setting of 3 selects Glove, and any value outside 0 to 5, such as 9,
            // falls back to FingerStylus.
            switch (touchscreenSettings.TouchscreenProfile)
            {
                case 0:
                    type = NativeMethods.TouchProfileType.FingerStylus;
                    break;
                case 1:
                    type = NativeMethods.TouchProfileType.Finger;
                    break;
                case 2:
                    type = NativeMethods.TouchProfileType.Stylus;
                    break;
                case 3:
                    type = NativeMethods.TouchProfileType.Glove;
                    break;
                case 4:
                    type = NativeMethods.TouchProfileType.WetFinger;
                    break;
                case 5:
                    type = NativeMethods.TouchProfileType.WetStylus;
                    break;
                default:
                    type = NativeMethods.TouchProfileType.FingerStylus;
                    break;
            }

            // This registry write runs before either try block, so an exception from it reaches
            // the caller and no driver handle is opened. A missing key is skipped silently, and a
            // true setting is written as DWORD 1, false as 0.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\PolicyManager\\default\\LockDown\\AllowEdgeSwipe", true))
            {
                if (key != null)
                {
                    key.SetValue("value", touchscreenSettings.AllowEdgeSwipe ? 1 : 0, RegistryValueKind.DWord);
                }
            }


            bool success = false;
            // Starts true so that any failed query below leads to a load attempt rather than to
            // skipping the update.
            bool needsUpdate = true;
            IntPtr driver;
            try
            {
                driver = NativeMethods.GetTouchDriverHandle();
                if (NativeMethods.INVALID_HANDLE_VALUE == driver)
                {
                    _log.LogMessage("Error opening handle to touchscreen driver");
                    return false;
                }
            }
            catch (Exception e)
            {
                _log.LogMessage("Exception opening handle to touch driver: " + e.Message);
                return false;
            }
            try
            {
                // If the loaded-type query fails, no version check runs and needsUpdate stays
                // true, so a load is attempted.
                NativeMethods.TouchProfileType loaded = type;

                if (NativeMethods.GetLoadedTouchProfileType(driver, out loaded))
                {
                    if (loaded == type)
                    {
                        // Buffers of 12 characters each; their capacity is passed as the length,
                        // and the Unicode marshalling fills them with UTF-16 text.
                        StringBuilder currentVersionString = new StringBuilder(12);
                        if (NativeMethods.GetTouchProfileVersion(driver, 0xff, loaded, currentVersionString, (uint)currentVersionString.Capacity))
                        {
                            StringBuilder loadedVersionString = new StringBuilder(12);
                            if (NativeMethods.GetLoadedTouchProfileVersion(driver, loadedVersionString, (uint)loadedVersionString.Capacity))
                            {
                                // An exact string match is needed to skip the load; any
                                // difference, or a failure of either version query, leaves
                                // needsUpdate true.
                                if (loadedVersionString.ToString().Equals(currentVersionString.ToString()))
                                {
                                    _log.LogMessage("Touchscreen profile is up to date");
                                    needsUpdate = false;
                                    success = true;
                                }
                                else
                                {
                                    _log.LogMessage("Touchscreen profile is out of date");
                                }
                            }
                        }
                    }
                    else
                    {
                        // For example, if Finger is loaded but Glove was requested, this switches
                        // the load below to Glove.
                        loaded = type;
                    }
                }
                if (needsUpdate)
                {
                    // The load receives a zero parameter pointer and no callback.
                    if (NativeMethods.LoadTouchProfile(driver, loaded, IntPtr.Zero, IntPtr.Zero))
                    {
                        _log.LogMessage("Success updating touch profile");
                        success = true;
                    }
                    else
                    {
                        _log.LogMessage("Error updating touch profile");
                    }
                }
            }
            catch (Exception e)
            {
                _log.LogMessage("Exception updating touch profile: " + e.Message);
                success = false;
            }
            finally
            {
                // Reached on every path after a valid handle was obtained, including exceptions,
                // so the handle is always released.
                NativeMethods.CloseTouchDriverHandle(driver);
            }
            return success;
        }

    }
}
