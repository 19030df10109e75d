/*
 * Two kinds of factory data, NVDS and NVS, with implicit values 0 and 1.
 */
namespace Belrelin.GUI
{
    public enum FactoryDataType
    {
        NVDS,
        NVS
    }
}
