/*
 * The kind of test code; InvalidCodeType (0) is also the enum's default value.
 */
namespace Belrelin.XML
{
    public enum TestCodeType
    {
        InvalidCodeType = 0,
        Atm = 1,
        RamCode = 2
    }
}
