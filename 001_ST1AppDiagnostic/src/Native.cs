using System;

using System.Runtime.InteropServices;       // DllImport

namespace ST1AppDiagnostic
{
    internal class Native
    {
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const uint FILE_SHARE_READ = 0x00000001;
        internal const uint FILE_SHARE_WRITE = 0x00000002;
        internal const uint OPEN_EXISTING = 3;
        internal const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        internal const int INVALID_HANDLE_VALUE = -1;  //expand to IntPtr type and uint below

        // SELVELIA EC driver
        internal const string CLSID_STR_SELVELIA_EC = "{dc6812e1-17ff-44ca-9681-25eec4fc0bf5}";
        internal const uint SELVELIA_EC_IOCTL_READ_WORD = 0x9C5A2000;

        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32", SetLastError = true, CharSet=CharSet.Unicode)]
        internal static extern IntPtr CreateFile(
                                               string lpFileName,
                                               uint dwDesiredAccess,
                                               uint dwShareMode,
                                               IntPtr lpSecurityAttributes,
                                               uint dwCreationDisposition,
                                               uint dwFlagsAndAttributes,
                                               IntPtr hTemplateFile);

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



        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr SetupDiGetClassDevs(
                                               ref Guid ClassGuid,
                                               string Enumerator,
                                               IntPtr hwndParent,
                                               uint Flags);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(
                                                      IntPtr hDevInfo,
                                                      IntPtr devInfo,
                                                      ref Guid interfaceClassGuid,
                                                      uint memberIndex,
                                                      ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);
        internal struct SP_DEVICE_INTERFACE_DATA
        {
            internal uint cbSize;
            internal Guid InterfaceClassGuid;
            internal uint Flags;
            internal UIntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(
                                                      IntPtr DeviceInfoSet,
                                                      ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
                                                      IntPtr DeviceInterfaceDetailData,
                                                      uint DeviceInterfaceDetailDataSize,
                                                      ref uint RequiredSize,
                                                      IntPtr DeviceInfoData);

        internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            internal uint cbSize;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            internal string DevicePath;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        internal const uint DIGCF_PRESENT = 0x02;
        internal const uint DIGCF_DEVICEINTERFACE = 0x10;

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

                        if (false == SetupDiGetDeviceInterfaceDetail(hDevInfo, 
                                                                     ref deviceInterfaceData, 
                                                                     pOuterDevPath,
                                                                     nRequiredSize, 
                                                                     ref nRequiredSize, 
                                                                     IntPtr.Zero))
                        {
                            int error = Marshal.GetLastWin32Error ();
                            Marshal.FreeHGlobal(pOuterDevPath);
                            break;
                        }

                        // Finally we grab the device path from the structure (stored it in "local" memory)
                        // Copy the outer portion of the "local" device path out onto the global data.
                        detailData.DevicePath = Marshal.PtrToStringUni(new IntPtr(pOuterDevPath.ToInt64()+4));
                        Marshal.FreeHGlobal(pOuterDevPath);
                        found = true;
                        break; // we have the device path, exit the loop
                    }

                    whichInterface++; // next device interface (in the device info set) to check
                }

                // ok, we have the device path, done with setup DI
                SetupDiDestroyDeviceInfoList(hDevInfo);
            }
            catch
            {
                return (IntPtr)INVALID_HANDLE_VALUE;
            }

            if(found == false)  // no device instance with the correct GUID found
                return (IntPtr)INVALID_HANDLE_VALUE;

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
    }
}
