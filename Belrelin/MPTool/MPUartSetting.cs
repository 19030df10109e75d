/*
 * UART signal settings Tx, Rx, Cts and Rts, each a readable and writable byte.
 */
namespace Belrelin.MPTool
{
    public interface MPUartSetting
    {
        byte Tx { get; set; }
        byte Rx { get; set; }
        byte Cts { get; set; }
        byte Rts { get; set; }
    }
}
