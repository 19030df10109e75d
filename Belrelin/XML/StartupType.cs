/*
 * Two startup modes, Cli and Gui, with underlying values 0 and 1.
 */
namespace Belrelin.XML
{
    public enum StartupType
    {
        Cli,
        Gui,
    }
}
