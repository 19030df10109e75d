namespace Belrelin.Common
{
    /// <summary>
    /// Named by a `using static` in MPToolCli; nothing of it is called.
    /// </summary>
    public static class CommandLib
    {
    }
}
