/*
 * Gathers the native entry points and constants the app calls: driver install and uninstall
 * through Newdev, localized shortcut names through Shell32, touchscreen and cell type queries
 * through ST1 libraries in System32, and service control manager calls. Touch queries start from a
 * handle returned by GetTouchDriverHandle, which every other touch call takes and
 * CloseTouchDriverHandle releases. Service work starts from an OpenSCManager handle, then
 * CreateService or OpenService, with each handle released through CloseServiceHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace RaltaNia
{
    internal static class Native
    {
        /// <summary>
        /// Sentinel -1, matching the Win32 invalid handle value, to compare against handles
        /// returned by native calls.
        /// </summary>
        internal static nint INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// GetCellType takes its word by ref, so callers can start from this zero value and compare
        /// the result with the two codes below.
        /// </summary>
        internal const ushort CELL_TYPE_NONE = 0;
        internal const ushort CELL_TYPE_SW = 0x7411;
        internal const ushort CELL_TYPE_QU = 0x0006;

        /// <summary>
        /// Values cross to the touch library as plain ints, so the numbering 0 to 5 and 0xFF must
        /// stay in step with it.
        /// </summary>
        internal enum TouchProfileType : int
        {
            FingerStylus = 0,
            Finger,
            Stylus,
            Glove,
            WetFinger,
            WetStylus,
            Error = 0xFF,
        };

        /// <summary>
        /// Indexed by TouchProfileType value, so Glove (3) maps to GLV. Only values 0 to 5 have
        /// entries, and Error (0xFF) used as an index would be out of range.
        /// </summary>
        internal static readonly string[] TOUCH_PROFILE_VERSION_PREFIX_BY_TYPE = { "FST", "FIN", "STY", "GLV", "WFN", "WST" };

        /// <summary>
        /// Access, service type, start type, error control and control codes for the service calls
        /// below, matching the Win32 constants of the same names.
        /// </summary>
        internal const uint SC_MANAGER_ALL_ACCESS = 0xf003f;
        internal const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        internal const uint SERVICE_AUTO_START = 0x00000002;
        internal const uint SERVICE_ERROR_NORMAL = 0x00000001;
        internal const uint SERVICE_ALL_ACCESS = 0x000F01FF;
        internal const uint SERVICE_CONTROL_STOP = 0x00000001;

        /// <summary>
        /// Fields follow the Win32 SERVICE_STATUS order that ControlService fills through its out
        /// parameter, so they must not be reordered.
        /// </summary>
        internal struct SERVICE_STATUS
        {
            public uint dwServiceType;
            public uint dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }

        /// <summary>
        /// SetLastError lets callers read the Win32 error through Marshal.GetLastWin32Error when
        /// this returns false; NeedReboot reports whether a restart is needed.
        /// </summary>
        [DllImport("Newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool DiInstallDriver(nint hwndParent, string InfPath, UInt32 Flags, out bool NeedReboot);

        [DllImport("Newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool DiUninstallDriver(nint hwndParent, string InfPath, uint Flags, out bool NeedReboot);

        [DllImport("Shell32.dll", CharSet = CharSet.Unicode)]
        internal static extern long SHSetLocalizedName(String lnkPath, String resourcePath, int id);

        /// <summary>
        /// The absolute path makes the library load only from System32, bypassing the normal DLL
        /// search.
        /// </summary>
        [DllImport(@"C:\Windows\System32\ST1DllTouchscreen.dll")]
        internal static extern void CloseTouchDriverHandle(nint hTouchDriver);

        [DllImport(@"C:\Windows\System32\ST1DllTouchscreen.dll")]
        internal static extern nint GetTouchDriverHandle();

        [DllImport(@"C:\Windows\System32\ST1DllTouchscreen.dll")]
        internal static extern bool GetLcdId(nint hTouchDriver, out byte id);

        /// <summary>
        /// The caller sizes the StringBuilder and passes that capacity as versionLength, the limit
        /// for the UTF-16 text written into it.
        /// </summary>
        [DllImport(@"C:\Windows\System32\ST1DllTouchscreen.dll", CharSet = CharSet.Unicode)]
        internal static extern bool GetLoadedTouchProfileVersion(nint hTouchDriver, StringBuilder pVersion, uint versionLength);

        [DllImport(@"C:\Windows\System32\ST1DllTouchscreen.dll")]
        internal static extern bool GetLoadedTouchProfileType(nint hTouchDriver, out TouchProfileType pType);

        [DllImport(@"C:\Windows\System32\ST1DllTouchscreen.dll", CharSet = CharSet.Unicode)]
        internal static extern bool GetTouchProfileVersion(nint hTouchDriver, byte lcdId, TouchProfileType type, StringBuilder pVersion, uint versionLength);

        /// <summary>
        /// The profile to load is chosen by TouchProfileType; lpParam and pCallback are raw
        /// pointers passed through unchanged.
        /// </summary>
        [DllImport(@"C:\Windows\System32\ST1DllTouchscreen.dll")]
        internal static extern bool LoadTouchProfile(nint hTouchDriver, TouchProfileType type, nint lpParam, nint pCallback);

        [DllImport(@"C:\Windows\System32\ST1DllInfo.dll")]
        internal static extern bool GetCellType(ref ushort pwCellType);

        /// <summary>
        /// Returns zero on failure; requesting SC_MANAGER_ALL_ACCESS normally needs an elevated
        /// process.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern nint OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern nint CreateService(
           nint hSCManager,
           string lpServiceName,
           string lpDisplayName,
           uint dwDesiredAccess,
           uint dwServiceType,
           uint dwStartType,
           uint dwErrorControl,
           string lpBinaryPathName,
           string lpLoadOrderGroup,
           uint lpdwTagId,
           string lpDependencies,
           string lpServiceStartName,
           string lpPassword);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern void CloseServiceHandle(nint hSCObject);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool StartService(nint hService, uint dwNumServiceArgs, string lpServiceArgVectors);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern nint OpenService(nint hSCManager, string lpServiceName, uint dwDesiredAccess);

        /// <summary>
        /// With SERVICE_CONTROL_STOP this asks the service to stop; the returned status shows its
        /// state at the time of the call.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool ControlService(nint hService, uint dwControl, out SERVICE_STATUS lpServiceStatus);

        /// <summary>
        /// Only marks the service for deletion; its handle still has to be closed with
        /// CloseServiceHandle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool DeleteService(nint hService);

    }
}
