/*
 * Enumerates the two startup modes, Cli and Gui, valued 0 and 1.
 */
namespace Belrelin.MPTool
{
    public enum StartupType
    {
        Cli,
        Gui,
    }
}
