/*
 * Implements the duplex contract by passing each call straight to one SpiBurner, built from
 * SpiConfig.xml in the application folder. Because IncludeExceptionDetailInFaults is set,
 * exceptions from the burner reach the client as faults that carry their messages. The tests match
 * text within those messages.
 */
using System;
using System.IO;
using System.ServiceModel;
using APSCommonUtils.Interfaces;
using APSCommonUtils.SpiUtils;
using SPICommon.Utils;

namespace SPITool
{
    [ServiceBehavior(IncludeExceptionDetailInFaults = true)]
    public class APSService : IAPSServiceDuplex
    {
        /// <summary>
        /// With WCF's default per-session instancing, each client session gets its own service
        /// object and therefore its own SpiBurner. The config path follows the executable's folder,
        /// not the working directory.
        /// </summary>
        private readonly SpiBurner _spiBurner =
            new SpiBurner(null, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpiConfig.xml"));

        public void InitSpiChannel_D(uint platformChipId, string serialNumber, FlashChip chipSelect)
        {
            _spiBurner.InitSpiChannel(platformChipId, true, serialNumber, chipSelect: chipSelect);
        }

        public void Erase_D(FlashChip chipSelect)
        {
            _spiBurner.Erase(chipSelect);
        }

        public bool Blank_D(FlashChip chipSelect)
        {
            return _spiBurner.Blank(chipSelect);
        }

        public void Burn_D(FlashChip chipSelect, string filePath)
        {
            _spiBurner.Burn(chipSelect, filePath);
        }

        public bool Verify_D(FlashChip chipSelect, string filePath)
        {
            return _spiBurner.Verify(chipSelect, filePath);
        }

        public void Dump_D(FlashChip chipSelect, string filePath)
        {
            _spiBurner.Dump(chipSelect, filePath);
        }

        public void OptimizationBurn_D(FlashChip chipSelect, string filePath)
        {
            _spiBurner.OptimizationBurn(chipSelect, filePath);
        }

        public byte[] WriteReadBytes_D(byte[] wBytes, int readCount)
        {
            // The caller's count sets the size of the read buffer, which the burner fills in
            // place. A negative count throws before anything is sent.
            var rBytes = new byte[readCount];
            _spiBurner.WriteReadBytes(wBytes, rBytes);
            return rBytes;
        }

        public void FpgaReset_D()
        {
            _spiBurner.FpgaReset();
        }

        public void Close_D()
        {
            _spiBurner.Close();
        }
    }
}
