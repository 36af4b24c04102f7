// Stand-in for the FTDI MPSSE SPI driver's types: only the members that SpiBurner uses.
using APSCommonUtils.SpiUtils;

namespace MpsseDrivers.Utils
{
    public enum SpiMode
    {
        MODE_0,
        MODE_1,
        MODE_2,
        MODE_3
    }

    public struct ChannelConfig
    {
        public uint ClockRateKhz;
        public byte LatencyTimer;
        public FlashChip ChipSelect;
        public bool ChipSelectActiveState;
        public SpiMode SpiMode;
    }

    public struct FtDeviceListInfo
    {
        public string Description;
        public string SerialNumber;
    }
}
