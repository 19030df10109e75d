/*
 * Modes TX, CTX, RX and RSSI, with END last at value 4.
 */
namespace RennoDor
{
    public enum RF_MODE
    {
        TX,
        CTX,
        RX,
        RSSI,
        END
    }
}
