/*
 * WCF duplex contract for an SPI flash programmer. A client opens a channel with a flash ID, an
 * optional serial number and a chip select, then erases, blank-checks, burns, verifies or dumps
 * the chip, or sends raw bytes, and finally closes the channel. The client must supply an
 * IAPSServiceDuplexCallback, which receives progress percentages.
 */
using System.ServiceModel;
using APSCommonUtils.SpiUtils;

namespace APSCommonUtils.Interfaces
{
    [ServiceContract(CallbackContract = typeof(IAPSServiceDuplexCallback))]
    public interface IAPSServiceDuplex
    {
        [OperationContract]
        void InitSpiChannel_D(uint platformChipId, string serialNumber, FlashChip chipSelect);

        [OperationContract]
        void Erase_D(FlashChip chipSelect);

        [OperationContract]
        bool Blank_D(FlashChip chipSelect);

        [OperationContract]
        void Burn_D(FlashChip chipSelect, string filePath);

        [OperationContract]
        bool Verify_D(FlashChip chipSelect, string filePath);

        [OperationContract]
        void Dump_D(FlashChip chipSelect, string filePath);

        [OperationContract]
        void OptimizationBurn_D(FlashChip chipSelect, string filePath);

        /// <summary>
        /// Sends wBytes and returns readCount bytes read back, for example the three ID bytes after
        /// 0x9F.
        /// </summary>
        [OperationContract]
        byte[] WriteReadBytes_D(byte[] wBytes, int readCount);

        [OperationContract]
        void FpgaReset_D();

        [OperationContract]
        void Close_D();
    }
}
