/*
 * Holds one handle to an IO driver opened through the inherited OpenDriver, and reads or writes
 * three settings through DeviceIoControl: a one-byte IO id, a one-byte RS232 configuration and a
 * 32-bit voltage word. OpenDriver must succeed first; until then every getter and setter returns
 * false without calling the driver. CloseDriver returns the object to its constructed state, so it
 * can be opened again.
 */
using System;
using System.Runtime.InteropServices;

namespace ST1AppSetDefaults
{
    internal class Rs232DriverAccess : Native
    {
        /// <summary>
        /// Hides the inherited constant with an IntPtr copy so it compares directly against the
        /// handle field.
        /// </summary>
        private static readonly new IntPtr INVALID_HANDLE_VALUE = (IntPtr)Native.INVALID_HANDLE_VALUE;
        private IntPtr hRs232Driver;
        /// <summary>
        /// Mirrors whether hRs232Driver holds a valid handle; OpenDriver sets it and CloseDriver
        /// clears it.
        /// </summary>
        private bool open;
        internal Rs232DriverAccess()
        {
            hRs232Driver = INVALID_HANDLE_VALUE;
            open = false;
        }

        internal bool OpenDriver()
        {
            // The open flag comes only from comparing the returned handle with the invalid value.
            hRs232Driver = OpenDriver(CLSID_STR_SELVELIA_IO);
            open = INVALID_HANDLE_VALUE != hRs232Driver;
            return open;
        }
        internal bool IsOpen()
        {
            return open;
        }
        internal void CloseDriver()
        {
            // Closing twice does nothing, because the handle is reset to the invalid value after
            // the first close.
            if (INVALID_HANDLE_VALUE != hRs232Driver)
            {
                CloseHandle(hRs232Driver);
                open = false;
                hRs232Driver = INVALID_HANDLE_VALUE;
            }
        }
        internal bool GetIoId(out byte ioId)
        {
            // On any failure the caller gets 0xff together with a false return.
            ioId = 0xff;
            if (INVALID_HANDLE_VALUE == hRs232Driver)
            {
                return false;
            }

            byte io = 0;
            uint sizeRet = 0;
            // The output buffer is a single byte, so the driver must answer SELVELIA_IOCTL_GET_IO_ID
            // with exactly one byte.
            if (!DeviceIoControl(hRs232Driver, SELVELIA_IOCTL_GET_IO_ID, IntPtr.Zero, 0, ref io, (uint)Marshal.SizeOf(io), ref sizeRet, IntPtr.Zero))
            {
                return false;
            }
            else
            {
                ioId = io;
                return true;
            }
        }
        internal bool GetConfig(out byte config)
        {
            // On failure config is 0, so only the return value tells a real zero configuration
            // from an error.
            config = 0;
            if (INVALID_HANDLE_VALUE == hRs232Driver)
            {
                return false;
            }
            byte conf = 0;
            uint sizeRet=0;
            if (!DeviceIoControl(hRs232Driver, SELVELIA_IOCTL_GET_RS232, IntPtr.Zero, 0, ref conf, (uint)Marshal.SizeOf(conf), ref sizeRet, IntPtr.Zero))
            {
                return false;
            }
            config = conf;
            return true;
        }

        internal bool SetConfig(byte config)
        {
            if (INVALID_HANDLE_VALUE == hRs232Driver)
            {
                return false;
            }
            uint sizeRet=0;
            // The byte is passed by reference as the input buffer and no output buffer is given,
            // so the result is only the call's success.
            return DeviceIoControl(hRs232Driver, SELVELIA_IOCTL_SET_RS232, ref config, (uint)Marshal.SizeOf(config), IntPtr.Zero, 0, ref sizeRet, IntPtr.Zero);
        }
        internal bool GetVoltage(out uint voltage)
        {
            voltage = 0;
            if (INVALID_HANDLE_VALUE == hRs232Driver)
            {
                return false;
            }

            uint volt = 0;
            uint sizeRet = 0;
            if (!DeviceIoControl(hRs232Driver, SELVELIA_IOCTL_GET_VOLTAGE, IntPtr.Zero, 0, ref volt, (uint)Marshal.SizeOf(volt), ref sizeRet, IntPtr.Zero))
            {
                return false;
            }
            else
            {
                voltage = volt;
                return true;
            }
        }
        internal bool SetVoltage(uint voltage)
        {
            if (INVALID_HANDLE_VALUE == hRs232Driver)
            {
                return false;
            }

            uint sizeRet=0;

            // Sends the four bytes of the uint as input; nothing is read back.
            return DeviceIoControl(hRs232Driver, SELVELIA_IOCTL_SET_VOLTAGE, ref voltage, (uint)Marshal.SizeOf(voltage), IntPtr.Zero, 0, ref sizeRet, IntPtr.Zero);
        }
    }

}
