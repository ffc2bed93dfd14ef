/*
 * Declares the Win32 interop this program uses for two jobs: reading a disk's capacity, and
 * enumerating devices to read or change their properties and enabled state. For capacity,
 * CreateFile opens a device handle, DeviceIoControl with IOCTL_STORAGE_READ_CAPACITY fills
 * STORAGE_READ_CAPACITY, and CloseHandle releases the handle. For devices, SetupDiGetClassDevs
 * returns a device info set, SetupDiEnumDeviceInfo walks it by index into SP_DEVINFO_DATA, and the
 * property calls read or write values named by DEVPROPKEY. A state change loads
 * PropertyChangeParameters with SetupDiSetClassInstallParams and then runs
 * SetupDiCallClassInstaller with DIF_PROPERTYCHANGE. The set is released with
 * SetupDiDestroyDeviceInfoList.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalreZo
{
    internal class Native
    {
        /// <summary>
        /// Pack 8 puts NumberOfBlocks at offset 16, after 4 padding bytes following the three uints
        /// at offsets 0 to 11. DiskLength then sits at offset 24, for a 32-byte total.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal struct STORAGE_READ_CAPACITY
        {
            internal uint Version;
            internal uint Size;
            internal uint BlockLength;
            internal ulong NumberOfBlocks;
            internal ulong DiskLength;
        }
        /// <summary>
        /// Callers set cbSize to Marshal.SizeOf of this struct before enumerating. The Reserved
        /// pointer makes that size 32 bytes in a 64-bit process and 28 bytes in a 32-bit one.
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
        /// Pack 1 keeps the struct at exactly 20 bytes: a 16-byte Guid followed by a 4-byte
        /// property id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct DEVPROPKEY
        {
            internal Guid fmtid;

            internal uint pid;
        }
        [DllImport("kernel32.dll", EntryPoint = "WTSGetActiveConsoleSessionId", ExactSpelling = true)]
        internal static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// The output buffer is typed as STORAGE_READ_CAPACITY, so this overload only serves that
        /// one structure, and nOutBufferSize should equal its marshalled size.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, ref STORAGE_READ_CAPACITY lpOutBuffer, uint nOutBufferSize, ref uint lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevs", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// Returns false once MemberIndex passes the last device. Marshal.GetLastWin32Error then
        /// gives ERROR_NO_MORE_ITEMS, which ends the loop.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// With a zero buffer and zero size the call fails but still reports RequiredSize, so
        /// callers can size a buffer for a second call.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceProperty", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, ref DEVPROPKEY PropertyKey, out uint PropertyType, IntPtr PropertyBuffer, uint PropertyBufferSize, out uint RequiredSize, uint Flags);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiSetDeviceProperty", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiSetDeviceProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, ref DEVPROPKEY PropertyKey, uint PropertyType, IntPtr PropertyBuffer, uint PropertyBufferSize, uint Flags);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiSetClassInstallParams", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiSetClassInstallParams(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, ref PropertyChangeParameters PropertyChangeParams, uint ClassInstallParamsSize);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiCallClassInstaller", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiCallClassInstaller(uint InstallFunction, IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// The static constructor assigns these fields, and the other static fields below, before
        /// first use. They are not readonly, so they stay writable.
        /// </summary>
        internal static Native.DEVPROPKEY DEVPKEY_Device_HardwareIds;

        internal static Native.DEVPROPKEY DEVPKEY_Device_PDOName;

        internal static Native.DEVPROPKEY DEVPKEY_Device_LocationPaths;

        internal static Native.DEVPROPKEY DEVPKEY_Device_InstanceId;

        internal static Native.DEVPROPKEY DEVPKEY_Device_DevNodeStatus;

        internal static Native.DEVPROPKEY DEVPKEY_Device_ProblemCode;

        internal static uint CM_PROB_DISABLED;

        internal static Native.DEVPROPKEY DEVPKEY_Device_Parent;

        internal static uint DEVPROP_TYPE_INT32;

        internal static int DN_NO_SHOW_IN_DM;

        internal const uint FILE_ANY_ACCESS = 0u;

        internal const uint FILE_READ_ACCESS = 1u;

        internal const uint METHOD_BUFFERED = 0u;

        internal const uint GENERIC_READ = 2147483648u;

        internal const uint GENERIC_WRITE = 1073741824u;

        internal const uint FILE_SHARE_READ = 1u;

        internal const uint FILE_SHARE_WRITE = 2u;

        internal const uint OPEN_EXISTING = 3u;

        internal const uint FILE_ATTRIBUTE_NORMAL = 128u;

        /// <summary>
        /// CreateFile returns IntPtr, so this value is compared as new IntPtr(-1).
        /// </summary>
        internal const int INVALID_HANDLE_VALUE = -1;

        internal const uint IOCTL_STORAGE_READ_CAPACITY = 2969920u;

        internal const string DISKDRIVE_GUID_STRING = "{4d36e967-e325-11ce-bfc1-08002be10318}";

        internal const string USB_BUS_DEVICE_GUID_STRING = "{36fc9e60-c465-11cf-8056-444553540000}";

        internal const uint DIGCF_PRESENT = 2u;

        internal const uint DIGCF_DEVICEINTERFACE = 16u;

        internal const int ERROR_NO_MORE_ITEMS = 259;

        internal const uint DIF_PROPERTYCHANGE = 18u;

        /// <summary>
        /// Values after Enable increase by one: Disable is 2, PropChange 3, Start 4 and Stop 5.
        /// </summary>
        internal enum StateChangeAction
        {
            Enable = 1,
            Disable,
            PropChange,
            Start,
            Stop,
        }

        [Flags]
        internal enum Scopes
        {
            Global = 1,
            ConfigSpecific = 2,
            ConfigGeneral = 4
        }

        /// <summary>
        /// cbSize and InstallFunction form the class-install header, so cbSize holds 8, the header
        /// size. The whole struct is five 4-byte fields, and its 20 bytes are passed as
        /// ClassInstallParamsSize.
        /// </summary>
        internal struct PropertyChangeParameters
        {
            internal uint cbSize;
            internal uint InstallFunction;
            internal Native.StateChangeAction StateChange;
            internal Native.Scopes Scope;
            internal int HwProfile;
        }

        static Native()
        {
            Native.CM_PROB_DISABLED = 22u;
            Native.DEVPROP_TYPE_INT32 = 6u;
            Native.DN_NO_SHOW_IN_DM = 1073741824;
            // HardwareIds, PDOName and LocationPaths share one fmtid and differ only in pid (3,
            // 16, 37). DevNodeStatus, ProblemCode and Parent share another fmtid with pids 2, 3
            // and 8.
            Native.DEFINE_DEVPROPKEY(out Native.DEVPKEY_Device_HardwareIds, 2757502286u, 57116, 20221, 128, 32, 103, 209, 70, 168, 80, 224, 3u);
            Native.DEFINE_DEVPROPKEY(out Native.DEVPKEY_Device_PDOName, 2757502286u, 57116, 20221, 128, 32, 103, 209, 70, 168, 80, 224, 16u);
            Native.DEFINE_DEVPROPKEY(out Native.DEVPKEY_Device_LocationPaths, 2757502286u, 57116, 20221, 128, 32, 103, 209, 70, 168, 80, 224, 37u);
            Native.DEFINE_DEVPROPKEY(out Native.DEVPKEY_Device_InstanceId, 2026065864u, 4170, 19146, 158, 164, 82, 77, 82, 153, 110, 87, 256u);
            Native.DEFINE_DEVPROPKEY(out Native.DEVPKEY_Device_DevNodeStatus, 1128310469u, 37882, 18182, 151, 44, 123, 100, 128, 8, 165, 167, 2u);
            Native.DEFINE_DEVPROPKEY(out Native.DEVPKEY_Device_ProblemCode, 1128310469u, 37882, 18182, 151, 44, 123, 100, 128, 8, 165, 167, 3u);
            Native.DEFINE_DEVPROPKEY(out Native.DEVPKEY_Device_Parent, 1128310469u, 37882, 18182, 151, 44, 123, 100, 128, 8, 165, 167, 8u);
        }

        /// <summary>
        /// Builds the fmtid from the eleven Guid parts and stores pid unchanged, filling the out
        /// key in place.
        /// </summary>
        internal static void DEFINE_DEVPROPKEY(out Native.DEVPROPKEY key, uint l, ushort w1, ushort w2, byte b1, byte b2, byte b3, byte b4, byte b5, byte b6, byte b7, byte b8, uint pid)
        {
            key.fmtid = new Guid(l, w1, w2, b1, b2, b3, b4, b5, b6, b7, b8);
            key.pid = pid;
        }
    }
}
