// Stand-in for the FTDI MPSSE SPI driver and the APS board behind it: one FTDI device with two channels,
// and on each chip select but NONE a 64 KB W25X05CL flash held in memory for the life of the process.
using System;
using System.Collections.Generic;
using System.Linq;
using APSCommonUtils.SpiUtils;
using MpsseDrivers.Utils;

namespace MpsseDrivers
{
    public static class MpsseSpiWrapper
    {
        private const int FLASH_SIZE = 0x10000;
        private const byte WRITE_ENABLE = 0x06;
        private const byte READ_STATUS = 0x05;
        private const byte READ_ID = 0x9F;
        private const byte READ = 0x03;
        private const byte PAGE_PROGRAM = 0x02;
        private const byte CHIP_ERASE = 0xC7;
        private const byte WRITE_ENABLE_LATCH = 0x02;
        private static readonly byte[] FLASH_ID = { 0xEF, 0x30, 0x10 };
        private static readonly FtDeviceListInfo[] _channels =
        {
            new FtDeviceListInfo { Description = "Intel(R)APS A", SerialNumber = "APS3000A" },
            new FtDeviceListInfo { Description = "Intel(R)APS B", SerialNumber = "APS3000B" }
        };
        private static readonly bool[] _openChannels = new bool[2];
        private static readonly ChannelConfig[] _channelConfigs = new ChannelConfig[2];
        private static readonly Dictionary<FlashChip, byte[]> _flashes = new Dictionary<FlashChip, byte[]>
        {
            { FlashChip.FLASH_0, Enumerable.Repeat(byte.MaxValue, FLASH_SIZE).ToArray() },
            { FlashChip.FLASH_1, Enumerable.Repeat(byte.MaxValue, FLASH_SIZE).ToArray() }
        };
        private static readonly HashSet<FlashChip> _writeEnabled = new HashSet<FlashChip>();
        private static byte[] _openTransaction = new byte[0];

        public static uint GetConnectedChannelsNum()
        {
            return (uint)_channels.Length;
        }

        public static FtDeviceListInfo GetChannelInfo(uint index)
        {
            return _channels[index];
        }

        public static uint OpenChannel(uint index)
        {
            _openChannels[index] = true;
            return index + 1;
        }

        public static void InitChannel(uint handle, ref ChannelConfig channelConfig)
        {
            CheckHandle(handle);
            _channelConfigs[handle - 1] = channelConfig;
        }

        public static void ChangeCs(uint handle, ref ChannelConfig channelConfig)
        {
            InitChannel(handle, ref channelConfig);
        }

        public static void CloseChannel(uint handle)
        {
            CheckHandle(handle);
            _openChannels[handle - 1] = false;
        }

        public static void SpiOpenBuffer(uint handle)
        {
            CheckHandle(handle);
        }

        public static void FpgaReset(uint handle)
        {
            CheckHandle(handle);
        }

        public static uint Write(uint handle, byte[] buffer, uint count, bool transactionGoesOn)
        {
            var written = buffer.Take((int)count).ToArray();
            if (transactionGoesOn)
            {
                CheckHandle(handle);
                _openTransaction = written;
            }
            else
            {
                Transfer(handle, written, new byte[0], 0);
            }
            return count;
        }

        public static uint WriteAfterWrite(uint handle, byte[] firstBuffer, uint firstCount, byte[] secondBuffer, uint secondCount)
        {
            Transfer(handle, firstBuffer.Take((int)firstCount).Concat(secondBuffer.Take((int)secondCount)).ToArray(), new byte[0], 0);
            return firstCount + secondCount;
        }

        public static uint Read(uint handle, byte[] buffer, uint count, bool transactionEnds)
        {
            Transfer(handle, transactionEnds ? _openTransaction : new byte[0], buffer, (int)count);
            _openTransaction = new byte[0];
            return count;
        }

        private static void CheckHandle(uint handle)
        {
            if (handle == 0 || handle > _channels.Length || !_openChannels[handle - 1])
            {
                throw new InvalidOperationException("FT_INVALID_HANDLE: the channel is not open");
            }
        }

        private static void Transfer(uint handle, byte[] written, byte[] readBytes, int readCount)
        {
            CheckHandle(handle);
            Array.Clear(readBytes, 0, readCount);
            var chip = _channelConfigs[handle - 1].ChipSelect;
            byte[] flash;
            if (written.Length == 0 || !_flashes.TryGetValue(chip, out flash))
            {
                return;
            }
            var address = written.Length < 4 ? 0 : (written[1] << 16) | (written[2] << 8) | written[3];
            switch (written[0])
            {
                case WRITE_ENABLE:
                    _writeEnabled.Add(chip);
                    break;
                case READ_STATUS:
                    // In this stub the status only ever shows the write-enable latch bit, and
                    // program and erase finish at once. A real SPI NOR flash also sets its busy
                    // bit, bit 0, while a program or erase is running.
                    var status = _writeEnabled.Contains(chip) ? WRITE_ENABLE_LATCH : (byte)0;
                    for (var i = 0; i < readCount; i++)
                    {
                        readBytes[i] = status;
                    }
                    break;
                case READ_ID:
                    Array.Copy(FLASH_ID, readBytes, Math.Min(readCount, FLASH_ID.Length));
                    break;
                case READ:
                    for (var i = 0; i < readCount; i++)
                    {
                        readBytes[i] = flash[(address + i) % FLASH_SIZE];
                    }
                    break;
                case PAGE_PROGRAM:
                    if (_writeEnabled.Remove(chip))
                    {
                        for (var i = 4; i < written.Length; i++)
                        {
                            // In this stub every data byte goes to the next address, wrapping only
                            // at the end of the chip. A real SPI NOR flash programs within one
                            // 256-byte page and wraps back to that page's start.
                            flash[(address + i - 4) % FLASH_SIZE] = written[i];
                        }
                    }
                    break;
                case CHIP_ERASE:
                    if (_writeEnabled.Remove(chip))
                    {
                        for (var i = 0; i < FLASH_SIZE; i++)
                        {
                            flash[i] = byte.MaxValue;
                        }
                    }
                    break;
            }
        }
    }
}
