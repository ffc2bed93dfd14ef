// Stand-in for FTDI's D2XX .NET wrapper (FTD2XX_NET.dll), which is not served here.
// Only the members that 005's Rs232Model calls, shaped from those calls. The USB bus is kept in
// memory in FTDI.Chips: a test adds chips there before the model starts and reads them after.
using System.Collections.Generic;
using System.Linq;

namespace FTD2XX_NET
{
    public enum FT_STATUS { FT_OK = 0, FT_DEVICE_NOT_FOUND = 2, FT_DEVICE_NOT_OPENED = 3, FT_OTHER_ERROR = 18 }

    public class FTDI
    {
        public enum FT_DEVICE { FT_DEVICE_X_SERIES = 9 }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public uint LocId;
            public string Description;
        }

        /// <summary>
        /// Holds only the first three CBUS bytes, whereas the D2XX wrapper's structure carries the
        /// whole X-series EEPROM and its write sends every field.
        /// </summary>
        public class FT_XSERIES_EEPROM_STRUCTURE
        {
            public byte Cbus0;
            public byte Cbus1;
            public byte Cbus2;
        }

        /// <summary>One chip on the simulated bus, with its EEPROM and COM port.</summary>
        public class Chip
        {
            public FT_DEVICE Type = FT_DEVICE.FT_DEVICE_X_SERIES;
            public uint LocId;
            public string Description = "FT231X USB UART";
            public string ComPort = "";
            public byte Cbus0, Cbus1, Cbus2;
            public int EepromWrites;
            public int Cycles;
        }

        public static readonly List<Chip> Chips = new List<Chip>();

        private Chip _open;

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            lock (Chips)
                devcount = (uint)Chips.Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            lock (Chips)
            {
                if (devicelist.Length < Chips.Count)
                    return FT_STATUS.FT_OTHER_ERROR;
                for (int ix = 0; ix < Chips.Count; ++ix)
                    devicelist[ix] = new FT_DEVICE_INFO_NODE { Type = Chips[ix].Type, LocId = Chips[ix].LocId, Description = Chips[ix].Description };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByLocation(uint location)
        {
            lock (Chips)
            {
                Chip chip = Chips.FirstOrDefault(c => c.LocId == location);
                if (chip == null)
                    return FT_STATUS.FT_DEVICE_NOT_FOUND;
                _open = chip;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            _open = null;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS ReadXSeriesEEPROM(FT_XSERIES_EEPROM_STRUCTURE ee232x)
        {
            if (_open == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (Chips)
            {
                ee232x.Cbus0 = _open.Cbus0;
                ee232x.Cbus1 = _open.Cbus1;
                ee232x.Cbus2 = _open.Cbus2;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS WriteXSeriesEEPROM(FT_XSERIES_EEPROM_STRUCTURE ee232x)
        {
            if (_open == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (Chips)
            {
                _open.Cbus0 = ee232x.Cbus0;
                _open.Cbus1 = ee232x.Cbus1;
                _open.Cbus2 = ee232x.Cbus2;
                _open.EepromWrites++;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = "";
            if (_open == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            ComPortName = _open.ComPort;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS CyclePort()
        {
            if (_open == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            // The stub only counts the cycle and keeps the chip open, whereas the D2XX wrapper
            // re-enumerates the device and closes its handle after a successful cycle.
            lock (Chips)
                _open.Cycles++;
            return FT_STATUS.FT_OK;
        }
    }
}
