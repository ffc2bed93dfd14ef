/*
 * Wraps a driver handle opened through the base class and exposes one-byte and 32-bit get and set
 * requests sent with DeviceIoControl. A caller constructs it, calls OpenDriver, uses the get and
 * set methods, and calls CloseDriver when done. Every get or set method first compares the handle
 * with INVALID_HANDLE_VALUE and returns false without calling the driver if it matches. On any
 * failure, the getters leave a preset default in their out parameter.
 */
using System;
using System.Runtime.InteropServices;

namespace ST1AppDeviceSettings.Models
{
    /// <summary>
    /// Thin wrapper around the SELVELIA I/O driver's IOCTLs. Every call returns false when the handle is
    /// invalid instead of throwing.
    /// </summary>
    class Rs232DriverAccess : Native
    {
        /// <summary>
        /// Holds INVALID_HANDLE_VALUE until OpenDriver succeeds, and again after CloseDriver; every
        /// method tests against that value.
        /// </summary>
        private IntPtr hRs232Driver;
        /// <summary>
        /// Mirrors whether the last OpenDriver produced a valid handle; CloseDriver clears it.
        /// </summary>
        private bool open;

        internal Rs232DriverAccess()
        {
            hRs232Driver = new IntPtr(INVALID_HANDLE_VALUE);
            open = false;
        }

        internal bool OpenDriver()
        {
            hRs232Driver = OpenDriver(CLSID_STR_SELVELIA_IO);        // this call normally succeedes even if hardware is missing, must know unique hardware signal or actually call a valid ioctrl
            // A valid handle is the only test, so true does not show that the hardware answers;
            // Rs232Model checks that with GetIoId.
            open = (hRs232Driver != new IntPtr(INVALID_HANDLE_VALUE));
            return open;
        }

        internal bool IsOpen()
        {
            return open;
        }

        internal void CloseDriver()
        {
            // Guarded so a second close, or a close before any open, does nothing.
            if (hRs232Driver != new IntPtr(INVALID_HANDLE_VALUE))
            {
                CloseHandle(hRs232Driver);
                open = false;
                hRs232Driver = new IntPtr(INVALID_HANDLE_VALUE);
            }
        }

        internal bool GetIoId(out byte ioId)
        {
            // The out value must be set on every path; callers see 0xff whenever false is
            // returned.
            ioId = 0xff;
            if (hRs232Driver == new IntPtr(INVALID_HANDLE_VALUE))  
                return false;

            byte data = 0;
            UInt32 ret = 0;

            // This is an output-only request: there is no input buffer and the output buffer is a
            // single byte. The byte count written to ret is not checked.
            if (!DeviceIoControl(hRs232Driver, SELVELIA_IOCTL_GET_IO_ID, IntPtr.Zero, 0, ref data, (uint)Marshal.SizeOf(data), ref ret, IntPtr.Zero))
                return false;

            ioId = data;
            return true;
        }

        internal bool GetConfig(out byte config)
        {
            config = 0;
            if (hRs232Driver == new IntPtr(INVALID_HANDLE_VALUE))
                return false;

            byte data = 0;
            UInt32 ret = 0;

            if (!DeviceIoControl(hRs232Driver, SELVELIA_IOCTL_GET_RS232, IntPtr.Zero, 0, ref data, (uint)Marshal.SizeOf(data), ref ret, IntPtr.Zero))
                return false;

            config = data;
            return true;

        }

        internal bool SetConfig(byte config)
        {
            if (hRs232Driver == new IntPtr(INVALID_HANDLE_VALUE))
                return false;

            UInt32 ret = 0;

            // This is an input-only request: the config byte, passed by ref, is the input buffer
            // and there is no output buffer. The driver's success flag is returned as is.
            return DeviceIoControl(hRs232Driver, SELVELIA_IOCTL_SET_RS232, ref config, (uint)Marshal.SizeOf(config), IntPtr.Zero, 0, ref ret, IntPtr.Zero);
        }

        internal bool GetVoltage(out UInt32 voltage)
        {
            voltage = 0;
            if (hRs232Driver == new IntPtr(INVALID_HANDLE_VALUE))
                return false;

            UInt32 data = 0;
            UInt32 ret = 0;

            // Same pattern as GetConfig, but the output buffer is four bytes wide.
            if (!DeviceIoControl(hRs232Driver, SELVELIA_IOCTL_GET_VOLTAGE, IntPtr.Zero, 0, ref data, (uint)Marshal.SizeOf(data), ref ret, IntPtr.Zero))
                return false;

            voltage = data;
            return true;
        }

        internal bool SetVoltage(UInt32 voltage)
        {
            if (hRs232Driver == new IntPtr(INVALID_HANDLE_VALUE))
                return false;

            UInt32 ret = 0;

            // Four-byte input-only request; the caller checks the result by reading the value back
            // with GetVoltage.
            return DeviceIoControl(hRs232Driver, SELVELIA_IOCTL_SET_VOLTAGE, ref voltage, (uint)Marshal.SizeOf(voltage), IntPtr.Zero, 0, ref ret, IntPtr.Zero);
        }
    }
}
