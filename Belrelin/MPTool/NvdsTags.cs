/*
 * NVDS tag numbers, each set explicitly in hex, so the listing order does not decide the values.
 * For example, CALI (0xBC) follows CUST_CFG (0xBD).
 */
namespace Belrelin.MPTool
{
    public enum NvdsTags
    {
        BDADDR = 0x01,
        DEVNAME = 0x02,
        ADVCRT = 0x06,
        ADVDAT = 0x0B,
        SLEEPEN = 0x11,
        WAKEUPEN = 0x12,
        MPR_XTAL_CAP = 0xAE,
        PMU_WKUP = 0xB7,
        ATE = 0xB8,
        CUST_CFG = 0xBD,
        CALI = 0xBC,
        TIMESTAMP = 0xD2,
        GYRO_CALIBRATION = 0xD4,
        TEMPERATURE_CALI = 0xD6
    }
}
