/*
 * Chooses between the default test code and an external one.
 */
namespace Belrelin.MPTool
{
    public enum TestCodeOption
    {
        Default,
        External
    }
}
