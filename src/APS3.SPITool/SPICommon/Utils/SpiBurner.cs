/*
 * Drives an SPI flash chip through an MPSSE USB channel. SpiBurner finds and opens the device,
 * then erases, blank-checks, verifies, programs and dumps the chip using the sizes and command
 * bytes of the configured flash type. SpiChannel wraps each raw transfer and by default polls the
 * chip for write-enable first. InitSpiChannel must run first, because every chip operation throws
 * while no flash type is set. Each read or write starts with a four-byte header of command byte
 * plus 24-bit address, and long operations report progress to the current WCF duplex callback.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.ServiceModel;
using APSCommonUtils.Interfaces;
using APSCommonUtils.SpiUtils;
using MpsseDrivers;
using MpsseDrivers.Utils;
using SPICommon.Configuration;

namespace SPICommon.Utils
{
    public class SpiBurner
    {
        public const string ARC_USB_JTAG_DEVICE_NAME = "ARC_USB_JTAG A";
        public const string APS_JTAG_SPI_DEVICE_NAME = "Intel(R)APS A";
        private const byte LATENCY_TIMER = 2;
        private const SpiMode SPI_MODE = SpiMode.MODE_0;
        private const bool CHIP_SELECT_ACTIVE_STATE = false;
        private const int TRYING_INIT_NUM = 2;
        private SpiConfig.FlashType _flashType;
        /// <summary>
        /// Kept between calls so ChangeChipSelect can compare the requested chip select with the
        /// current one and reconfigure the driver only on a change.
        /// </summary>
        private ChannelConfig _channelConfig;
        private string _serialNumber;
        /// <summary>
        /// Driver handle of the open channel; 0 means none, and both Close and a failed device
        /// search reset it to 0.
        /// </summary>
        private uint _channelHandle;
        
        public SpiBurner(string serialNumber, string configurePath)
        {
            // Replaces the shared SpiConfig instance that InitSpiChannel later searches for the
            // flash type; no channel is opened here.
            SpiConfig.LoadConfiguration(configurePath);
            _serialNumber = serialNumber;
            _channelConfig = new ChannelConfig();
            _channelHandle = 0;
            
        }
        /// <summary>
        /// Set only after a channel was opened and initialized; InitSpiChannel returns early while
        /// it is true, and Close clears it.
        /// </summary>
        public bool IsInit { get; set; }

        public void Erase(FlashChip chipSelect)
        {
            if (_flashType == null)
            {
                throw new Exception("Flash type not initialize according the platform version");
            }
            AddPercentage(0);
            // A chip erase is a single command byte with no address; SpiChannel.Write runs the
            // write-enable poll before sending it.
            byte[] eraseCmd = new byte[] { _flashType.CommandsTable.ChipErase };
            ChangeChipSelect(chipSelect);
            AddPercentage(50);
            SpiChannel.Write(_channelHandle, eraseCmd, (uint)eraseCmd.Length);
            AddPercentage(100);
        }

        public bool Blank(FlashChip chipSelect)
        {
            if (_flashType == null)
            {
                throw new Exception("Flash type not initialize according the platform version");
            }
            ChangeChipSelect(chipSelect);
            // Progress advances once per block; e.g. BlockSize 4096 on ChipSize 1048576 gives
            // 0.390625 percent per block, and the int cast reports the truncated value.
            double blockInParcentage = ((double)_flashType.BlockSize / _flashType.ChipSize) * 100;
            double currentProgress = 0;

            // The command byte goes in the top 8 bits so that adding the address fills the low 24
            // bits; e.g. command C and address 0x012345 give C·0x012345 as one uint.
            uint readCmd = (uint)_flashType.CommandsTable.Read << 24;

            // A block counts as blank if its Base64 string equals either of these precomputed
            // strings, so both an all-0xFF and an all-0x00 block pass.
            var blankEmptyBytes = Convert.ToBase64String(Enumerable.Repeat(byte.MaxValue, _flashType.BlockSize).ToArray());
            var blankFwBytes = Convert.ToBase64String(Enumerable.Repeat((byte)0, _flashType.BlockSize).ToArray());
            byte[] readBytes = new byte[_flashType.BlockSize];
            for (uint address = 0; address < _flashType.ChipSize; address += (uint)_flashType.BlockSize)
            {
                AddPercentage((int)currentProgress);
                currentProgress += blockInParcentage;
                uint cmdWithAddress = readCmd + address;
                byte[] addressBytes = BitConverter.GetBytes(cmdWithAddress);
                // On a little-endian machine GetBytes yields the address low byte first, so
                // reversing puts the command byte first, then address bytes 0x01, 0x23, 0x45 in
                // that order.
                addressBytes = addressBytes.Reverse().ToArray();
                uint countToRead = SpiChannel.WriteRead(_channelHandle, addressBytes, 4, readBytes, (uint)_flashType.BlockSize);
                // WriteRead returns the written and read counts added together, so a full transfer
                // is BlockSize + 4.
                if (countToRead != _flashType.BlockSize + addressBytes.Length)
                {
                    throw new Exception("Don't read correctly");
                }
                // Stops at the first block that is neither all 0xFF nor all 0x00; later blocks are
                // not read.
                if (!CompareByteArrayes(readBytes, blankFwBytes) && !CompareByteArrayes(readBytes, blankEmptyBytes))
                {
                    AddPercentage(100);
                    return false;
                }

            }
            AddPercentage(100);
            return true;
        }

        public bool Verify(FlashChip chipSelect, string filePath)
        {
            if (_flashType == null)
            {
                throw new Exception("Flash type not initialize according the platform version");
            }
            BinaryReader fs = null;

            ChangeChipSelect(chipSelect);
            try
            {
                uint readCmd = (uint)_flashType.CommandsTable.Read << 24;
                var file = new FileInfo(filePath);
                fs = new BinaryReader(file.OpenRead());
                byte[] fileBytes = new byte[_flashType.BlockSize];
                byte[] readBytes = new byte[_flashType.BlockSize];
                double blockInParcentage = ((double)_flashType.BlockSize / _flashType.ChipSize) * 100;
                double currentProgress = 0;
                for (uint address = 0; address < _flashType.ChipSize; address += (uint)_flashType.BlockSize)
                {
                    AddPercentage((int)currentProgress);
                    currentProgress += blockInParcentage;
                    uint cmdWithAddress = readCmd + address;
                    var addressBytes = BitConverter.GetBytes(cmdWithAddress);
                    addressBytes = addressBytes.Reverse().ToArray();
                    uint countToRead = SpiChannel.WriteRead(_channelHandle, addressBytes, 4, readBytes, (uint)_flashType.BlockSize);
                    if (countToRead != _flashType.BlockSize + addressBytes.Length)
                    {
                        throw new Exception("Don't read correctly");
                    }
                    // The file is read in step with the chip, and a short or exhausted read leaves
                    // the rest of the block 0xFF. A file smaller than the chip therefore verifies
                    // only if the remaining flash reads as 0xFF, and file bytes beyond ChipSize
                    // are never read.
                    FillEmptyAfter(fileBytes, fs.Read(fileBytes, 0, _flashType.BlockSize));
                    if (!CompareByteArrayes(readBytes, fileBytes))
                    {
                        // Returns at the first mismatching block; the finally block still reports
                        // 100 percent and closes the file.
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                AddPercentage(100);
                if (fs != null)
                {
                    fs.Close();
                }
            }

        }

        public void Burn(FlashChip chipSelect, string filePath)
        {
            if (_flashType == null)
            {
                throw new Exception("Flash type not initialize according the platform version");
            }
            FileStream fs = null;
            ChangeChipSelect(chipSelect);
            byte[] readBytes = new byte[_flashType.PageSize];
            try
            {

                fs = File.OpenRead(filePath);
                byte[] addressBytes;
                uint cmdWithAddress, countToWrite;
                // Progress advances per page here; e.g. PageSize 256 on ChipSize 1048576 gives
                // about 0.0244 percent per page.
                double blockInParcentage = ((double)_flashType.PageSize / _flashType.ChipSize) * 100;
                double currentProgress = 0;

                uint writeCmd = (uint)_flashType.CommandsTable.Write << 24;
                // Writes every page up to ChipSize, including pages past the end of the file,
                // which are filled entirely with 0xFF.
                for (uint address = 0; address < _flashType.ChipSize; address += (uint)_flashType.PageSize)
                {
                    AddPercentage((int)currentProgress);
                    currentProgress += blockInParcentage;
                    cmdWithAddress = writeCmd + address;
                    addressBytes = BitConverter.GetBytes(cmdWithAddress);
                    addressBytes = addressBytes.Reverse().ToArray();
                    FillEmptyAfter(readBytes, fs.Read(readBytes, 0, _flashType.PageSize));
                    // This overload sends the four-byte header and then the page after
                    // write-enable polling; the returned count must be PageSize + 4.
                    countToWrite = SpiChannel.Write(_channelHandle, addressBytes, (uint)addressBytes.Length, readBytes, (uint)readBytes.Length);
                    if (countToWrite != _flashType.PageSize + addressBytes.Length)
                    {
                        throw new Exception("Don't write correctly");
                    }
                }
            }
            finally
            {
                AddPercentage(100);
                if (fs != null)
                {
                    fs.Close();
                }
            }

        }

        public void Dump(FlashChip chipSelect, string filePath)
        {
            if (_flashType == null)
            {
                throw new Exception("Flash type not initialize according the platform version");
            }
            FileStream dumpFs = null;
            BinaryWriter dumpSw = null;
            ChangeChipSelect(chipSelect);
            try
            {
                uint readCmd = (uint)_flashType.CommandsTable.Read << 24;
                // Deleting first makes OpenWrite start from an empty file instead of overwriting
                // the start of an older, longer one.
                File.Delete(filePath);
                dumpFs = new FileInfo(filePath).OpenWrite();
                // SetAccessControl is called only on Windows NT platforms, with a new FileSecurity
                // object.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    dumpFs.SetAccessControl(new FileSecurity());
                dumpSw = new BinaryWriter(dumpFs);

                uint cmdWithAddress;
                byte[] readBytes = new byte[_flashType.BlockSize];
                byte[] addressBytes = new byte[4];
                double blockInParcentage = ((double)_flashType.BlockSize / _flashType.ChipSize) * 100;
                double currentProgress = 0;
                for (uint address = 0; address < _flashType.ChipSize; address += (uint)_flashType.BlockSize)
                {
                    AddPercentage((int)currentProgress);
                    currentProgress += blockInParcentage;
                    cmdWithAddress = readCmd + address;
                    addressBytes = BitConverter.GetBytes(cmdWithAddress);
                    addressBytes = addressBytes.Reverse().ToArray();
                    uint countToRead = SpiChannel.WriteRead(_channelHandle, addressBytes, 4, readBytes, (uint)_flashType.BlockSize);
                    if (countToRead != _flashType.BlockSize + addressBytes.Length)
                    {
                        throw new Exception("Don't read correctly");
                    }
                    // Each block is written as read, so the file length is ChipSize rounded up to
                    // whole blocks.
                    dumpSw.Write(readBytes);
                }
            }
            finally
            {
                AddPercentage(100);
                if (dumpSw != null)
                {
                    dumpSw.Close();
                }
                if (dumpFs != null)
                {
                    dumpFs.Close();
                }
            }

        }

        public void OptimizationBurn(FlashChip chipSelect, string filePath)
        {
            if (_flashType == null)
            {
                throw new Exception("Flash type not initialize according the platform version");
            }
            BinaryReader fs = null;
            ChangeChipSelect(chipSelect);
            try
            {
                uint readCmd = (uint)_flashType.CommandsTable.Read << 24;
                double blockInParcentage = ((double)_flashType.BlockSize / _flashType.ChipSize) * 100;
                double currentProgress = 0;
                uint writeCmd = (uint)_flashType.CommandsTable.Write << 24;
                var file = new FileInfo(filePath);
                fs = new BinaryReader(file.OpenRead());
                byte[] fileBytes = new byte[_flashType.BlockSize];
                byte[] readBytes = new byte[_flashType.BlockSize];
                byte[] pageBytes = new byte[_flashType.PageSize];
                // Reads each chip block and compares it with the matching file block, so unchanged
                // blocks cost only a read.
                for (uint address = 0; address < _flashType.ChipSize; address += (uint)_flashType.BlockSize)
                {
                    AddPercentage((int)currentProgress);
                    currentProgress += blockInParcentage;
                    uint cmdWithAddress = readCmd + address;
                    var addressBytes = BitConverter.GetBytes(cmdWithAddress);
                    addressBytes = addressBytes.Reverse().ToArray();
                    uint countToRead = SpiChannel.WriteRead(_channelHandle, addressBytes, 4, readBytes, (uint)_flashType.BlockSize);
                    if (countToRead != _flashType.BlockSize + addressBytes.Length)
                    {
                        throw new Exception("Don't read correctly");
                    }
                    FillEmptyAfter(fileBytes, fs.Read(fileBytes, 0, _flashType.BlockSize));
                    if (!CompareByteArrayes(readBytes, fileBytes))
                    {
                        // Only a differing block is rewritten, page by page; e.g. BlockSize 4096
                        // and PageSize 256 give sixteen writes at address + 0, 256, … 3840.
                        for (uint i = 0; i < _flashType.BlockSize; i += (uint)_flashType.PageSize)
                        {
                            cmdWithAddress = writeCmd + i + address;
                            addressBytes = BitConverter.GetBytes(cmdWithAddress);
                            addressBytes = addressBytes.Reverse().ToArray();
                            // Copies the page at offset i of the padded file block into the
                            // reusable page buffer.
                            Array.Copy(fileBytes, i, pageBytes, 0, pageBytes.Length);
                            SpiChannel.Write(_channelHandle, addressBytes, (uint)addressBytes.Length, pageBytes, (uint)pageBytes.Length);
                        }
                    }
                }
            }
            finally
            {
                AddPercentage(100);
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Raw transfer for commands built by the caller, passing checkEnable false so no
        /// write-enable poll runs. A null or empty write buffer means read only, a null or empty
        /// read buffer means write only, and otherwise the method writes and then reads.
        /// </summary>
        public void WriteReadBytes(byte[] wBytes, byte[] rBytes)
        {
            AddPercentage(1);
            AddPercentage(50);
            if (wBytes == null || wBytes.Length == 0)
            {
                SpiChannel.Read(_channelHandle, rBytes, (uint)rBytes.Length, false);
            }
            else if (rBytes == null || rBytes.Length == 0)
            {
                SpiChannel.Write(_channelHandle, wBytes, (uint)wBytes.Length, false);
            }
            else
            {
                SpiChannel.WriteRead(_channelHandle, wBytes, (uint)wBytes.Length, rBytes, (uint)rBytes.Length, false);
            }
            AddPercentage(100);
        }

        public void InitSpiChannel(uint platformChipId, bool initialize, string serialNumber = null, uint clockRateKhz = 6000,
            FlashChip chipSelect = FlashChip.NONE)
        {
            // uint.MaxValue clears the flash type, which FpgaReset uses when only the channel is
            // needed. Other ids are looked up only when they differ from the current type, and an
            // id missing from the configuration leaves the type null, so chip operations throw.
            if (platformChipId == uint.MaxValue)
            {
                _flashType = null;
            }
            else if (_flashType == null || platformChipId != _flashType.FlashId)
            {
                _flashType = SpiConfig.GetInstance().SpiFlashTypes.Find(a => a.FlashId == platformChipId);
            }
            // An already open channel is kept and only the flash type changes, so the command
            // bytes stored by SpiChannel.Init stay those of the earlier type.
            if (IsInit)
            {
                return;
            }
            _channelConfig = new ChannelConfig
            {
                ClockRateKhz = clockRateKhz,
                LatencyTimer = LATENCY_TIMER,
                ChipSelect = chipSelect,
                ChipSelectActiveState = CHIP_SELECT_ACTIVE_STATE,
                SpiMode = SPI_MODE,
            };
            // Up to TRYING_INIT_NUM (2) attempts. A failed attempt closes the channel before the
            // retry, and the last failure is rethrown.
            for (var i = 0; i < TRYING_INIT_NUM; i++)
            {
                try
                {
                    FindAndInitChannel(serialNumber, initialize);
                }
                catch (Exception )
                {
                    Close();
                    if (i == TRYING_INIT_NUM - 1)
                    {
                        throw;
                    }
                    continue;
                }
                break;
            }
        }

        private void FindAndInitChannel(string serialNumber, bool initilaize)
        {
            // An empty argument falls back to the serial number given to the constructor or found
            // by an earlier search.
            if (string.IsNullOrEmpty(serialNumber))
            {
                serialNumber = _serialNumber;
            }
            // A serial ending in B is changed to end in A; e.g. "X12B" becomes "X12A", so the
            // search matches the A channel.
            if (!string.IsNullOrEmpty(serialNumber) && serialNumber.EndsWith("B"))
            {
                serialNumber = serialNumber.Substring(0, serialNumber.Length - 1) + "A";
            }
            uint i;
            FtDeviceListInfo nodeInfo;
            uint channelsNum = MpsseSpiWrapper.GetConnectedChannelsNum();
            for (i = 0; i < channelsNum; i++)
            {
                nodeInfo = MpsseSpiWrapper.GetChannelInfo(i);
                // Only channels whose description equals APS_JTAG_SPI_DEVICE_NAME are considered;
                // with no serial number, the first such channel is taken.
                if (nodeInfo.Description.Equals(APS_JTAG_SPI_DEVICE_NAME))
                {
                    if (string.IsNullOrEmpty(serialNumber) || nodeInfo.SerialNumber.Equals(serialNumber))
                    {
                        _channelHandle = SpiChannel.OpenChannel(i);
                        _serialNumber = serialNumber;
                        // With initialize false, the channel is opened but not configured, and
                        // IsInit stays false.
                        if (!initilaize)
                        {
                            break;
                        }
                        // A known flash type supplies its own write-enable and read-status command
                        // bytes; otherwise Init stores its defaults.
                        if (_flashType != null)
                        {
                            SpiChannel.Init(_channelHandle, ref _channelConfig, _flashType.CommandsTable.WriteEnable,
                                _flashType.CommandsTable.ReadStatus);
                        }
                        else
                        {
                            SpiChannel.Init(_channelHandle, ref _channelConfig);
                        }
                        MpsseSpiWrapper.SpiOpenBuffer(_channelHandle);
                        IsInit = true;
                        break;
                    }
                }
            }
            // The loop reaches channelsNum only when no channel matched, since every match breaks
            // out.
            if (i == channelsNum)
            {
                _channelHandle = 0;
                _serialNumber = string.Empty;
                string errorMsg = "Error: didn't find APS Device";
                if (!string.IsNullOrEmpty(serialNumber))
                {
                    errorMsg += " with serial number - " + serialNumber;
                }
                throw new Exception(errorMsg);
            }
        }

        public void FpgaReset()
        {
            // When no channel is open, this opens one with uint.MaxValue, which clears the
            // selected flash type, so chip operations throw until InitSpiChannel is called again
            // with a chip id.
            if (!IsInit)
            {
                InitSpiChannel(uint.MaxValue, true);
            }
            MpsseSpiWrapper.FpgaReset(_channelHandle);
        }

        public void Close()
        {
            // Driver errors on close are ignored; the handle and IsInit are reset in every case,
            // which lets InitSpiChannel retry after a failure.
            try
            {
                SpiChannel.Close(_channelHandle);
            }
            catch
            {
            }
            finally
            {
                _channelHandle = 0;
                IsInit = false;
            }

        }

        #region Private methods
        /// <summary>
        /// Compares by converting both arrays to Base64 strings; the strings are equal only when
        /// both length and bytes match.
        /// </summary>
        private static bool CompareByteArrayes(byte[] firstArray, byte[] secondArray)
        {
            var firstArrayBase64 = Convert.ToBase64String(firstArray);
            var secondArrayBase64 = Convert.ToBase64String(secondArray);
            if (secondArrayBase64 != firstArrayBase64)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Variant taking an already encoded Base64 string, as Blank passes for its blank patterns.
        /// </summary>
        private static bool CompareByteArrayes(byte[] firstArray, string secondArray)
        {
            var firstArrayBase64 = Convert.ToBase64String(firstArray);
            if (secondArray != firstArrayBase64)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets every byte from count to the end to 0xFF; e.g. count 1000 in a 4096-byte buffer
        /// changes bytes 1000 to 4095, and count 0 at end of file fills the whole buffer.
        /// </summary>
        private static void FillEmptyAfter(byte[] bytes, int count)
        {
            for (var i = count; i < bytes.Length; i++)
            {
                bytes[i] = byte.MaxValue;
            }
        }

        private void ChangeChipSelect(FlashChip chipSelect)
        {
            if (chipSelect != _channelConfig.ChipSelect)
            {
                _channelConfig.ChipSelect = chipSelect;
                MpsseSpiWrapper.ChangeCs(_channelHandle, ref _channelConfig);
            }
        }

        /// <summary>
        /// Sends the percentage as given to the IAPSServiceDuplexCallback of the current WCF
        /// operation context, so it needs an operation in progress.
        /// </summary>
        private void AddPercentage(int processPercentage)
        {
            var callback = OperationContext.Current.GetCallbackChannel<IAPSServiceDuplexCallback>();
            if (callback != null)
            {
                callback.UpdateProgress_D(processPercentage);
            }
        }
        #endregion
    }

    /// <summary>
    /// Static wrapper over MpsseSpiWrapper; WriteEnableCmd and ReadStatusCmd are shared by every
    /// channel and are set by Init.
    /// </summary>
    public static class SpiChannel
    {
        /// <summary>
        /// WriteEnable tries at most WAITING_TIMES times and sleeps READ_SLEEP_TIME milliseconds
        /// before each try.
        /// </summary>
        private const int WAITING_TIMES = 250;
        private const int READ_SLEEP_TIME = 1;
        private const int READY_STATUS = 0x02;
        private const int BUSY_STATUS = 0x03;
        private const int BUSY_MASK = 0x03;

        public static byte WriteEnableCmd { get; set; }

        public static byte ReadStatusCmd { get; set; }

        public static uint OpenChannel(uint index)
        {
            return MpsseSpiWrapper.OpenChannel(index);
        }

        public static void Init(uint handlleAddress, ref ChannelConfig channelConfig, byte writeEnableCmd = 0x06, byte readStatusCmd = 0x05)
        {
            MpsseSpiWrapper.InitChannel(handlleAddress, ref channelConfig);
            WriteEnableCmd = writeEnableCmd;
            ReadStatusCmd = readStatusCmd;
        }

        public static void Close(uint handlleAddress)
        {
            MpsseSpiWrapper.CloseChannel(handlleAddress);
        }

        /// <summary>
        /// With checkEnable true, the default, the write-enable poll runs before the transfer.
        /// </summary>
        public static uint Write(uint handlleAddress, byte[] bytesToWrite, uint count, bool checkEnable = true)
        {
            if (checkEnable)
            {
                WriteEnable(handlleAddress);
            }
            return MpsseSpiWrapper.Write(handlleAddress, bytesToWrite, count, false);
        }

        /// <summary>
        /// Sends the first buffer, usually the command and address header, followed by the second,
        /// and returns the driver's combined count.
        /// </summary>
        public static uint Write(uint handlleAddress, byte[] firstBytesToWrite, uint firstCount, byte[] secondBytesToWrite,
            uint secondCount, bool checkEnable = true)
        {
            if (checkEnable)
            {
                WriteEnable(handlleAddress);
            }
            return MpsseSpiWrapper.WriteAfterWrite(handlleAddress, firstBytesToWrite, firstCount,
                secondBytesToWrite, secondCount);
        }

        public static uint Read(uint handlleAddress, byte[] readBytes, uint count, bool checkEnable = true)
        {
            if (checkEnable)
            {
                WriteEnable(handlleAddress);
            }
            return MpsseSpiWrapper.Read(handlleAddress, readBytes, count, false);
        }

        /// <summary>
        /// Returns the write count plus the read count; e.g. a 4-byte header and a 4096-byte read
        /// give 4100 on success.
        /// </summary>
        public static uint WriteRead(uint handlleAddress, byte[] bytesToWrite, uint countToWrite, byte[] readBytes, uint countToRead, bool checkEnable = true)
        {
            if (checkEnable)
            {
                WriteEnable(handlleAddress);
            }
            var transmitedCount = MpsseSpiWrapper.Write(handlleAddress, bytesToWrite, countToWrite, true);
            transmitedCount += MpsseSpiWrapper.Read(handlleAddress, readBytes, countToRead, true);
            return transmitedCount;
        }

        private static void WriteEnable(uint handlleAddress)
        {
            // Each try sends WriteEnableCmd, then ReadStatusCmd, reads two bytes and checks only
            // the low two bits of the second one.
            var i = 0;
            while (i < WAITING_TIMES)
            {
                System.Threading.Thread.Sleep(READ_SLEEP_TIME);
                var transmitBytes = new byte[1];
                var readBytes = new byte[2];
                transmitBytes[0] = WriteEnableCmd;
                MpsseSpiWrapper.Write(handlleAddress, transmitBytes, 1, false);
                transmitBytes[0] = ReadStatusCmd;
                MpsseSpiWrapper.Write(handlleAddress, transmitBytes, 1, true);
                MpsseSpiWrapper.Read(handlleAddress, readBytes, (uint)readBytes.Length, true);
                i++;
                // A masked value of READY_STATUS ends the poll; BUSY_STATUS retries after the
                // normal sleep, while 0x00 or 0x01 adds one more sleep before the next try.
                if ((readBytes[1] & BUSY_MASK) == READY_STATUS)
                {
                    return;
                }
                if ((readBytes[1] & BUSY_MASK) != BUSY_STATUS)
                {
                    System.Threading.Thread.Sleep(READ_SLEEP_TIME);
                }
            }
            // After 250 tries without the ready status, at least about 250 ms of sleeping, the
            // chip is treated as not responding.
            throw new Exception("chip not communicate with APS3");
        }

    }
}
