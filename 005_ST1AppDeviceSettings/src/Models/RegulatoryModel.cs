using System;
using Microsoft.Win32;

namespace ST1AppDeviceSettings.Models
{
    /// <summary>
    /// The radio modules fitted: the cellular module from ST1DllInfo's cell type, Wi-Fi and
    /// Bluetooth from the UpdateFlags the update service writes from the firmware. Read once, when
    /// the page is built.
    /// </summary>
    internal class RegulatoryModel
    {
        private const uint WIFI_ENABLED = 1 << 2;
        private const uint BLUETOOTH_ENABLED = 1 << 3;
        private const uint DEFAULT_UPDATE_FLAGS = 0x3F;

        internal readonly bool ContainsSierraCellModule;
        internal readonly bool ContainsQuectelCellModule;
        internal readonly bool ContainsWiFiModule;
        internal readonly bool ContainsBtModule;

        internal RegulatoryModel()
        {
            ushort cellType = NativeDllInfo.CELL_TYPE_UNKNOWN;
            try
            {
                if (!NativeDllInfo.GetCellType(ref cellType))
                    cellType = NativeDllInfo.CELL_TYPE_UNKNOWN;
            }
            catch { }
            ContainsSierraCellModule = cellType == NativeDllInfo.CELL_TYPE_SW;
            ContainsQuectelCellModule = cellType == NativeDllInfo.CELL_TYPE_QU;

            // Without the value every module counts as fitted, as in UpdateModel.
            uint updateFlags = DEFAULT_UPDATE_FLAGS;
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DorneBex", false))
                {
                    object oUpdateFlags = rk?.GetValue("UpdateFlags");
                    if (oUpdateFlags != null)
                        updateFlags = (uint)Convert.ToInt32(oUpdateFlags);
                }
            }
            catch { }
            ContainsWiFiModule = (updateFlags & WIFI_ENABLED) != 0;
            ContainsBtModule = (updateFlags & BLUETOOTH_ENABLED) != 0;
        }
    }
}
