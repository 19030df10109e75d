namespace Belrelin.Lib
{
    /// <summary>
    /// Named by a using static; no member is used.
    /// </summary>
    public static class AtmWrapperNative
    {
    }
}
