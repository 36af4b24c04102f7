/*
 * The chip select taken by channel setup and by each flash operation.
 */
namespace APSCommonUtils.SpiUtils
{
    public enum FlashChip
    {
        NONE,
        FLASH_0,
        FLASH_1
    }
}
