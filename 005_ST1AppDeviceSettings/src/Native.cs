/*
 * Declares the Win32, SetupAPI, service control and touchscreen DLL entry points and constants
 * that the settings app uses, plus helpers built on them. OpenDriver finds the first present
 * interface of a device interface class and opens it for reading and writing. The DeviceIoControl
 * overloads then use that handle with the IO, EC and expansion control codes. USBDevicePresent
 * walks the present USB devices and searches their hardware id lists. The managed LoadTouchProfile
 * bridges the native progress callback to a managed callback, and the service and driver-install
 * imports expose the service control manager and Newdev calls.
 */
using System;
using System.ComponentModel;                // BackgroundWorker
using System.Runtime.InteropServices;       // DllImport
using System.Text;

namespace ST1AppDeviceSettings
{
    internal class Native
    {
        /// <summary>
        /// Standard CreateFile access, share and creation values. OpenDriver asks for read and
        /// write with both share modes, and OPEN_EXISTING fails instead of creating a file when the
        /// device path is absent.
        /// </summary>
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const uint FILE_SHARE_READ = 0x00000001;
        internal const uint FILE_SHARE_WRITE = 0x00000002;
        internal const uint OPEN_EXISTING = 3;
        internal const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        internal const int INVALID_HANDLE_VALUE = -1;  //expand to IntPtr type and uint below
        internal const uint PURGE_TXABORT = 0x0001;  // Kill the pending/current writes to the comm port.
        internal const uint PURGE_RXABORT = 0x0002;  // Kill the pending/current reads to the comm port.
        internal const uint PURGE_TXCLEAR = 0x0004;  // Kill the transmit queue if there.
        internal const uint PURGE_RXCLEAR = 0x0008;  // Kill the typeahead buffer if there.

        // SELVELIA IO driver
        internal const string CLSID_STR_SELVELIA_IO = "{45e4c2db-cbfd-4275-8f5a-52279cc06a36}";
        /// <summary>
        /// Control codes for DeviceIoControl on a handle opened from the IO interface class above;
        /// the overload used decides which buffer types are sent and received.
        /// </summary>
        internal const uint SELVELIA_IOCTL_GET_IO_ID = 0x9C592000;
        internal const uint SELVELIA_IOCTL_GET_RS232 = 0x9C592004;
        internal const uint SELVELIA_IOCTL_SET_RS232 = 0x9C592008;
        internal const uint SELVELIA_IOCTL_GET_VOLTAGE = 0x9C59200C;
        internal const uint SELVELIA_IOCTL_SET_VOLTAGE = 0x9C592010;

        // SELVELIA EC driver
        internal const string CLSID_STR_SELVELIA_EC = "{dc6812e1-17ff-44ca-9681-25eec4fc0bf5}";
        /// <summary>
        /// Control codes for the EC interface class; the SELVELIA_EC_WORD_INFO overload below
        /// carries a register address and a 16-bit value as its input.
        /// </summary>
        internal const uint SELVELIA_EC_IOCTL_READ_WORD = 0x9C5A2000;
        internal const uint SELVELIA_EC_IOCTL_WRITE_WORD = 0x9C5A2004;

        // SELVELIA expansion driver
        internal const string CLSID_STR_SELVELIA_EXP = "{0b2a187f-b6de-4f8f-a052-3ea6a1b975e4}";
        internal const uint SELVELIA_EXP_IOCTL_GET_EXP_ID = 0x9C5B2000;
        internal const uint SELVELIA_EXP_IOCTL_POWER_BARCODE = 0x9C5B2004;
        /// <summary>
        /// All-ones sentinel for an expansion id that is not valid.
        /// </summary>
        internal const uint EXPANSION_ID_INVALID = uint.MaxValue;

        /// <summary>
        /// Field order and 32-bit widths match the native structure that SetCommTimeouts reads; the
        /// times are in milliseconds.
        /// </summary>
        internal struct COMMTIMEOUTS
        {
            public uint ReadIntervalTimeout;
            public uint ReadTotalTimeoutMultiplier;
            public uint ReadTotalTimeoutConstant;
            public uint WriteTotalTimeoutMultiplier;
            public uint WriteTotalTimeoutConstant;
        }

        /// <summary>
        /// Frees handles from CreateFile, including the one OpenDriver returns, which the caller
        /// owns.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Returns INVALID_HANDLE_VALUE on failure; because SetLastError is set, the reason is in
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet=CharSet.Unicode)]
        internal static extern IntPtr CreateFile(
                                               string lpFileName,
                                               uint dwDesiredAccess,
                                               uint dwShareMode,
                                               IntPtr lpSecurityAttributes,
                                               uint dwCreationDisposition,
                                               uint dwFlagsAndAttributes,
                                               IntPtr hTemplateFile);

        /// <summary>
        /// Synchronous write and read: the overlapped pointer must be IntPtr.Zero, and the byte
        /// count comes back in the out parameter. On a serial handle, the values given to
        /// SetCommTimeouts decide how long a read waits.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool WriteFile(
                                               IntPtr hFile,
                                               byte[] lpBuffer,
                                               uint nNumberOfBytesToWrite,
                                               out uint lpNumberOfBytesWritten,
                                               IntPtr overlapped_MustBeZero);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool ReadFile(
                                               IntPtr hFile,
                                               byte[] lpBuffer,
                                               uint nNumberOfBytesToRead,
                                               out uint lpNumberOfBytesRead,
                                               IntPtr overlapped_MustBeZero);

        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool SetCommTimeouts(IntPtr hFile, ref COMMTIMEOUTS lpCommTimeouts);

        /// <summary>
        /// Takes the PURGE_ flags above, ORed together.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool PurgeComm(IntPtr hFile, uint dwFlags);



        /// <summary>
        /// Each DeviceIoControl overload fixes the managed types of its input and output buffers. A
        /// ref argument passes the address of a single value, so the size argument must match that
        /// value, e.g. 1 for byte, 2 for ushort, 4 for uint.
        /// </summary>
        [DllImport("kernel32.dll",
            CharSet = CharSet.Auto,
            ExactSpelling = true,
            SetLastError = true)]
        public static extern bool DeviceIoControl(
                                               IntPtr hDevice,
                                               uint dwIoControlCode,
                                               ref byte lpInBuffer,
                                               uint nInBufferSize,
                                               IntPtr lpOutBuffer,
                                               uint nOutBufferSize,
                                               ref uint lpBytesReturned,
                                               IntPtr lpOverlapped);

        [DllImport("kernel32.dll",
            CharSet = CharSet.Auto,
            ExactSpelling = true,
            SetLastError = true)]
        internal static extern bool DeviceIoControl(
                                               IntPtr hDevice,
                                               uint dwIoControlCode,
                                               IntPtr lpInBuffer,
                                               uint nInBufferSize,
                                               ref byte lpOutBuffer,
                                               uint nOutBufferSize,
                                               ref uint lpBytesReturned,
                                               IntPtr lpOverlapped);

        /// <summary>
        /// By default bool is marshalled as a 4-byte Win32 BOOL, so nInBufferSize is 4 here, not 1.
        /// </summary>
        [DllImport("kernel32.dll",
            CharSet = CharSet.Auto,
            ExactSpelling = true,
            SetLastError = true)]
        internal static extern bool DeviceIoControl(
                                               IntPtr hDevice,
                                               uint dwIoControlCode,
                                               ref bool lpInBuffer,
                                               uint nInBufferSize,
                                               IntPtr lpOutBuffer,
                                               uint nOutBufferSize,
                                               ref uint lpBytesReturned,
                                               IntPtr lpOverlapped);

        [DllImport("kernel32.dll",
            CharSet = CharSet.Auto,
            ExactSpelling = true,
            SetLastError = true)]
        public static extern bool DeviceIoControl(
                                               IntPtr hDevice,
                                               uint dwIoControlCode,
                                               ref uint lpInBuffer,
                                               uint nInBufferSize,
                                               IntPtr lpOutBuffer,
                                               uint nOutBufferSize,
                                               ref uint lpBytesReturned,
                                               IntPtr lpOverlapped);

        [DllImport("kernel32.dll",
            CharSet = CharSet.Auto,
            ExactSpelling = true,
            SetLastError = true)]
        internal static extern bool DeviceIoControl(
                                               IntPtr hDevice,
                                               uint dwIoControlCode,
                                               IntPtr lpInBuffer,
                                               uint nInBufferSize,
                                               ref uint lpOutBuffer,
                                               uint nOutBufferSize,
                                               ref uint lpBytesReturned,
                                               IntPtr lpOverlapped);

        /// <summary>
        /// Byte in, ushort out: the one overload that both sends and receives a value.
        /// </summary>
        [DllImport("kernel32.dll",
            CharSet = CharSet.Auto,
            ExactSpelling = true,
            SetLastError = true)]
        public static extern bool DeviceIoControl(
                                               IntPtr hDevice,
                                               uint dwIoControlCode,
                                               ref byte lpInBuffer,
                                               uint nInBufferSize,
                                               ref ushort lpOutBuffer,
                                               uint nOutBufferSize,
                                               ref uint lpBytesReturned,
                                               IntPtr lpOverlapped);

        [DllImport("kernel32.dll",
            CharSet = CharSet.Auto,
            ExactSpelling = true,
            SetLastError = true)]
        public static extern bool DeviceIoControl(
                                               IntPtr hDevice,
                                               uint dwIoControlCode,
                                               ref SELVELIA_EC_WORD_INFO lpInBuffer,
                                               uint nInBufferSize,
                                               IntPtr lpOutBuffer,
                                               uint nOutBufferSize,
                                               ref uint lpBytesReturned,
                                               IntPtr lpOverlapped);

        /// <summary>
        /// Pack = 2 puts regAddr at offset 0 and data at offset 2, with one padding byte between
        /// them, so the struct is 4 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2, CharSet = CharSet.Auto)]
        public struct SELVELIA_EC_WORD_INFO
        {
            public byte regAddr;
            public ushort data;
        }



        /// <summary>
        /// With DIGCF_DEVICEINTERFACE the GUID names a device interface class. INVALID_HANDLE_VALUE
        /// means failure, and a returned set must be freed with SetupDiDestroyDeviceInfoList.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr SetupDiGetClassDevs(
                                               ref Guid ClassGuid,
                                               string Enumerator,
                                               IntPtr hwndParent,
                                               uint Flags);

        /// <summary>
        /// Returns false once memberIndex passes the last interface, which ends OpenDriver's loop.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(
                                                      IntPtr hDevInfo,
                                                      IntPtr devInfo,
                                                      ref Guid interfaceClassGuid,
                                                      uint memberIndex,
                                                      ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);
        /// <summary>
        /// Reserved is pointer-sized, which makes the struct 28 bytes in a 32-bit process and 32 in
        /// a 64-bit one; this is why cbSize is taken from Marshal.SizeOf.
        /// </summary>
        internal struct SP_DEVICE_INTERFACE_DATA
        {
            internal uint cbSize;
            internal Guid InterfaceClassGuid;
            internal uint Flags;
            internal UIntPtr Reserved;
        }

        /// <summary>
        /// Called twice: first with no buffer to learn RequiredSize, then with a buffer of that
        /// size.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(
                                                      IntPtr DeviceInfoSet,
                                                      ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
                                                      IntPtr DeviceInterfaceDetailData,
                                                      uint DeviceInterfaceDetailDataSize,
                                                      ref uint RequiredSize,
                                                      IntPtr DeviceInfoData);

        /// <summary>
        /// Managed holder for the path read out of the native detail buffer. OpenDriver uses only
        /// DevicePath, and the struct's marshalled size limits how long a path is accepted.
        /// </summary>
        internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            internal uint cbSize;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            internal string DevicePath;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// PRESENT limits the set to devices attached now; ALLCLASSES makes SetupDiGetClassDevs
        /// ignore the class GUID.
        /// </summary>
        internal const uint DIGCF_PRESENT = 0x02;
        internal const uint DIGCF_DEVICEINTERFACE = 0x10;
        internal const uint DIGCF_ALLCLASSES = 0x04;

        /// <summary>
        /// Returns a read/write handle to the first present interface of the class named by
        /// DriverGuid. It returns INVALID_HANDLE_VALUE when the GUID string does not parse, no
        /// interface is found, the path is too long or a SetupAPI call fails, and CreateFile's own
        /// failure value passes through unchanged. The caller closes a good handle with
        /// CloseHandle.
        /// </summary>
        internal static IntPtr OpenDriver(String DriverGuid)
        {
            bool found = false;
            SP_DEVICE_INTERFACE_DETAIL_DATA detailData;

            try
            {
                detailData = new SP_DEVICE_INTERFACE_DETAIL_DATA();
                detailData.cbSize = 0;
                detailData.DevicePath = "";

                Guid classGuid = new Guid(DriverGuid);

                IntPtr hDevInfo = SetupDiGetClassDevs ( ref classGuid,      // Define which devices we are looking for
                                                        null,
                                                        IntPtr.Zero,
                                                        DIGCF_PRESENT | DIGCF_DEVICEINTERFACE );                                   // We want to search by the device class

                if (hDevInfo == (IntPtr)INVALID_HANDLE_VALUE)	// the GUID does not exist on the machine
                    return (IntPtr)INVALID_HANDLE_VALUE;

                SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();

                uint whichInterface = 0;

                while(true) // loop until we have found the device instance with the correct GUID
                {
                    // SetupAPI needs cbSize to hold the struct size before each enumeration call.
                    deviceInterfaceData.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA));

                    if(SetupDiEnumDeviceInterfaces( hDevInfo, 
                                                    IntPtr.Zero,
                                                    ref classGuid,      // GUID of class we are looking for
                                                    whichInterface,     // Index of the device in device class we are looking for
                                                    ref deviceInterfaceData) == false )
                        // there are no more devices, exit the loop
                    {
                        int err = Marshal.GetLastWin32Error();
                        break;
                    }

                    // After we find the correct class, need to then check specific specific device interface and
                    // add data into the structure.
                    uint nRequiredSize = 0;
                    // This first call has no buffer; only nRequiredSize, the byte size of the
                    // native detail structure for this interface, is wanted from it.
                    SetupDiGetDeviceInterfaceDetail(hDevInfo, ref deviceInterfaceData, IntPtr.Zero, 0, ref nRequiredSize, IntPtr.Zero);

                    if(nRequiredSize > 0) // check if the device is connected
                    {
                        IntPtr pOuterDevPath = IntPtr.Zero;

                        if(nRequiredSize > Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DETAIL_DATA)))
                        {
                            // Unexpected case, because it means the internal path of the device is longer than the
                            // SP_DEVICE_INTERFACE_DETAIL_DATA structure. Error out because we would not be able to succeed in
                            // the SetupDiGetDeviceInterfaceDetail call
                            break;
                        }

                        // Allocates four spare bytes beyond the reported size. The first 4 bytes
                        // are then written as cbSize, which is the native struct's fixed size and
                        // not the buffer length: 8 in a 64-bit process, where the 4-byte field
                        // plus one 2-byte char pads to 8, and 4 + SystemDefaultCharSize in a
                        // 32-bit one, e.g. 6 with Unicode.
                        pOuterDevPath = Marshal.AllocHGlobal((int)nRequiredSize + 4);

                        // cbSize must match the native SP_DEVICE_INTERFACE_DETAIL_DATA size of the running process

                        if(IntPtr.Size == 8)
                        {
                            // 64bit
                            Marshal.WriteInt32(pOuterDevPath, 8);
                        }
                        else
                        {
                            // 32bit
                            Marshal.WriteInt32(pOuterDevPath, (4 + Marshal.SystemDefaultCharSize));
                        }

                        // On success the buffer holds the path 4 bytes in, after cbSize, as a
                        // zero-ended Unicode string.
                        if (false == SetupDiGetDeviceInterfaceDetail(hDevInfo, 
                                                                     ref deviceInterfaceData, 
                                                                     pOuterDevPath,
                                                                     nRequiredSize, 
                                                                     ref nRequiredSize, 
                                                                     IntPtr.Zero))
                        {
                            // A failure here gives up on the whole class instead of trying the
                            // next interface.
                            int error = Marshal.GetLastWin32Error ();
                            Marshal.FreeHGlobal(pOuterDevPath);
                            break;
                        }

                        // Finally we grab the device path from the structure (stored it in "local" memory)
                        // Copy the outer portion of the "local" device path out onto the global data.
                        detailData.DevicePath = Marshal.PtrToStringUni(new IntPtr(pOuterDevPath.ToInt64()+4));
                        Marshal.FreeHGlobal(pOuterDevPath);
                        // Only the first interface that yields a path is used, even if the class
                        // has more.
                        found = true;
                        break; // we have the device path, exit the loop
                    }

                    // Reached only when nRequiredSize is 0; a found path or an error leaves the
                    // loop by break.
                    whichInterface++; // next device interface (in the device info set) to check
                }

                // ok, we have the device path, done with setup DI
                SetupDiDestroyDeviceInfoList(hDevInfo);
            }
            catch
            {
                // Any exception, e.g. a FormatException from a DriverGuid that does not parse,
                // gives the invalid handle.
                return (IntPtr)INVALID_HANDLE_VALUE;
            }

            if(found == false)  // no device instance with the correct GUID found
                return (IntPtr)INVALID_HANDLE_VALUE;

            // FILE_SHARE_READ | FILE_SHARE_WRITE lets other processes hold the device open at the
            // same time. On failure CreateFile also returns INVALID_HANDLE_VALUE, so callers test
            // for that one value.
            IntPtr retHandle = Native.CreateFile(// this should return the handle for the device instance that matches the correct GUID
                detailData.DevicePath,
                (GENERIC_WRITE | GENERIC_READ),
                FILE_SHARE_WRITE | FILE_SHARE_READ,
                IntPtr.Zero,
                OPEN_EXISTING,
                FILE_ATTRIBUTE_NORMAL,
                IntPtr.Zero);

            return retHandle;
        }

        /// <summary>
        /// Numbered from 0 so that each valid value indexes TOUCH_PROFILE_VERSION_PREFIX_BY_TYPE;
        /// Error (0xFF) has no entry there.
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
        /// Indexed by (int)TouchProfileType, e.g. Glove = 3 gives GLV.
        /// </summary>
        internal static readonly string[] TOUCH_PROFILE_VERSION_PREFIX_BY_TYPE = { "FST", "FIN", "STY", "GLV", "WFN", "WST" };

        /// <summary>
        /// Fixed path into the system folder; for a 32-bit process under 64-bit Windows, file
        /// system redirection sends it to SysWOW64.
        /// </summary>
        [DllImport(@"C:\Windows\System32\ST1DllTouchscreen.dll")]
        internal static extern void CloseTouchDriverHandle(IntPtr hTouchDriver);

        /// <summary>
        /// The handle from GetTouchDriverHandle is passed as hTouchDriver to the calls below.
        /// </summary>
        [DllImport(@"C:\Windows\System32\ST1DllTouchscreen.dll")]
        internal static extern IntPtr GetTouchDriverHandle();

        [DllImport(@"C:\Windows\System32\ST1DllTouchscreen.dll")]
        internal static extern bool GetLcdId(IntPtr hTouchDriver, out byte id);

        /// <summary>
        /// The StringBuilder is marshalled as a writable Unicode buffer the size of its capacity,
        /// so that capacity must be set before the call.
        /// </summary>
        [DllImport(@"C:\Windows\System32\ST1DllTouchscreen.dll", CharSet = CharSet.Unicode)]
        internal static extern bool GetLoadedTouchProfileVersion(IntPtr hTouchDriver, StringBuilder pVersion, uint versionLength);

        [DllImport(@"C:\Windows\System32\ST1DllTouchscreen.dll")]
        internal static extern bool GetLoadedTouchProfileType(IntPtr hTouchDriver, out TouchProfileType pType);

        /// <summary>
        /// Unlike GetLoadedTouchProfileVersion, this takes an LCD id and a profile type as input.
        /// </summary>
        [DllImport(@"C:\Windows\System32\ST1DllTouchscreen.dll", CharSet = CharSet.Unicode)]
        internal static extern bool GetTouchProfileVersion(IntPtr hTouchDriver, byte lcdId, TouchProfileType type, StringBuilder pVersion, uint versionLength);

        /// <summary>
        /// Raw import; pCallback is a function pointer, supplied by the managed overload below.
        /// </summary>
        [DllImport(@"C:\Windows\System32\ST1DllTouchscreen.dll")]
        internal static extern bool LoadTouchProfile(IntPtr hTouchDriver, TouchProfileType type, IntPtr lpParam, IntPtr pCallback);

        /// <summary>
        /// Progress callback of the native load: lpParam is what LoadTouchProfile was given, progress
        /// a percentage.
        /// </summary>
        private delegate void TouchProgressCallback(IntPtr lpParam, int progress);

        /// <summary>
        /// Loads the profile and hands each native progress report to callback with the worker.
        /// The native callback is kept alive until the load returns.
        /// </summary>
        internal static bool LoadTouchProfile(IntPtr hTouchDriver, TouchProfileType type, BackgroundWorker worker, TouchCallback callback)
        {
            // The lambda captures worker and callback, so the native lpParam, IntPtr.Zero here, is
            // not needed.
            TouchProgressCallback progress = (lpParam, percent) => callback(worker, percent);
            bool loaded = LoadTouchProfile(hTouchDriver, type, IntPtr.Zero, Marshal.GetFunctionPointerForDelegate(progress));
            // The function pointer holds no reference to the delegate; without this call after the
            // load, the delegate could be collected while native code may still call it.
            GC.KeepAlive(progress);
            return loaded;
        }

        /// <summary>
        /// Access rights and service values for OpenSCManager, CreateService and OpenService: an
        /// own-process Win32 service that starts automatically, with normal error handling.
        /// </summary>
        internal const uint SC_MANAGER_ALL_ACCESS = 0xf003f;
        internal const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        internal const uint SERVICE_AUTO_START = 0x00000002;
        internal const uint SERVICE_ERROR_NORMAL = 0x00000001;
        internal const uint SERVICE_ALL_ACCESS = 0x000F01FF;
        internal const uint SERVICE_CONTROL_STOP = 0x00000001;

        /// <summary>
        /// Filled by ControlService with the service's state after the control request; the field
        /// order matches the native structure.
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
        /// Installs a driver package from an INF path; NeedReboot reports whether a restart is
        /// needed to finish.
        /// </summary>
        [DllImport("Newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool DiInstallDriver(IntPtr hwndParent, string InfPath, UInt32 Flags, out bool NeedReboot);

        /// <summary>
        /// Handles from OpenSCManager, OpenService and CreateService are closed with
        /// CloseServiceHandle; IntPtr.Zero means failure, with the code in GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateService(
           IntPtr hSCManager,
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
        internal static extern void CloseServiceHandle(IntPtr hSCObject);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool StartService(IntPtr hService, uint dwNumServiceArgs, string lpServiceArgVectors);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool ControlService(IntPtr hService, uint dwControl, out SERVICE_STATUS lpServiceStatus);

        /// <summary>
        /// Marks the service for deletion; it is removed once it has stopped and every open handle
        /// to it is closed.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool DeleteService(IntPtr hService);

        /// <summary>
        /// Reserved is pointer-sized, so cbSize must be set from Marshal.SizeOf before the struct
        /// is passed in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SP_DEVINFO_DATA
        {
            internal uint cbSize;
            internal Guid ClassGuid;
            internal uint DevInst;
            internal IntPtr Reserved;
        }

        /// <summary>
        /// Pack = 1 keeps the struct at 20 bytes, with the GUID followed directly by the 4-byte
        /// pid.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct DEVPROPKEY
        {
            internal Guid fmtid;
            internal uint pid;
        }

        /// <summary>
        /// The device's hardware ids, a list of strings each ended by a zero, the list ended by
        /// another zero.
        /// </summary>
        internal static DEVPROPKEY DEVPKEY_Device_HardwareIds = new DEVPROPKEY { fmtid = new Guid(2757502286u, 57116, 20221, 128, 32, 103, 209, 70, 168, 80, 224), pid = 3u };

        /// <summary>
        /// Returns false once MemberIndex passes the last device, which ends USBDevicePresent's
        /// loop.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// Called first with a zero-size buffer to learn RequiredSize in bytes, then with a buffer
        /// of that size.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceProperty", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, ref DEVPROPKEY PropertyKey, out uint PropertyType, IntPtr PropertyBuffer, uint PropertyBufferSize, out uint RequiredSize, uint Flags);

        /// <summary>
        /// True when a present USB device lists a hardware id containing hardwareId, e.g.
        /// "VID_05E0&amp;PID_1900".
        /// </summary>
        internal static bool USBDevicePresent(string hardwareId)
        {
            bool found = false;
            Guid noClass = Guid.Empty;      // ignored with DIGCF_ALLCLASSES

            // The enumerator USB limits the set to devices on the USB bus, and ALLCLASSES makes
            // noClass ignored.
            IntPtr hDevInfo = SetupDiGetClassDevs(ref noClass, "USB", IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            if (hDevInfo == (IntPtr)INVALID_HANDLE_VALUE)
                return false;

            try
            {
                SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();
                // 28 bytes in a 32-bit process and 32 in a 64-bit one; set once, since every
                // enumeration step reuses the same struct.
                devInfoData.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));

                // Stops at the first match through !found, or when enumeration runs out of
                // devices.
                for (uint index = 0; !found && SetupDiEnumDeviceInfo(hDevInfo, index, ref devInfoData); index++)
                {
                    uint propertyType;
                    uint requiredSize;
                    SetupDiGetDeviceProperty(hDevInfo, ref devInfoData, ref DEVPKEY_Device_HardwareIds, out propertyType, IntPtr.Zero, 0, out requiredSize, 0);
                    // No hardware ids: the device is skipped without allocating a buffer.
                    if (requiredSize == 0)
                        continue;

                    IntPtr buffer = Marshal.AllocHGlobal((int)requiredSize);
                    try
                    {
                        if (SetupDiGetDeviceProperty(hDevInfo, ref devInfoData, ref DEVPKEY_Device_HardwareIds, out propertyType, buffer, requiredSize, out requiredSize, 0))
                        {
                            // RequiredSize is in bytes, so half of it is the count of UTF-16
                            // chars, trailing zeros included. E.g. USB\VID_05E0&PID_1900 is 21
                            // chars; with its own zero and the list's closing zero that makes 23
                            // chars, or 46 bytes, and the split then gives that id and two empty
                            // strings.
                            string ids = Marshal.PtrToStringUni(buffer, (int)requiredSize / 2);
                            foreach (string id in ids.Split('\0'))
                            {
                                // Substring match that ignores case, so VID_05E0&PID_1900 also
                                // matches USB\VID_05E0&PID_1900&REV_0100; the empty pieces left by
                                // the zeros never contain a non-empty hardwareId.
                                if (id.IndexOf(hardwareId, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    found = true;
                                    break;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Freed on every path, including a failed second property call.
                        Marshal.FreeHGlobal(buffer);
                    }
                }
            }
            finally
            {
                // Releases the info set whether or not a match was found, and also if enumeration
                // throws.
                SetupDiDestroyDeviceInfoList(hDevInfo);
            }

            return found;
        }

        /// <summary>
        /// ES_CONTINUOUS combined with ES_DISPLAY_REQUIRED keeps the display on until
        /// SetThreadExecutionState is called again with ES_CONTINUOUS alone.
        /// </summary>
        [Flags]
        internal enum EXECUTION_STATE : uint
        {
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_CONTINUOUS = 0x80000000
        }

        /// <summary>
        /// Returns the previous state, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);
    }
}
