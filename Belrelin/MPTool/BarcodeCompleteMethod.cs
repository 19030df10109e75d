/*
 * Choices for when a barcode entry ends: by length, by Enter, or both.
 */
namespace Belrelin.MPTool
{
    public enum BarcodeCompleteMethod
    {
        ByLength,
        ByEnter,
        ByLengthAndEnter
    }
}
