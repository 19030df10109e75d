namespace Belrelin.Common
{
    /// <summary>
    /// Values found at start-up and kept for the rest of the run.
    /// </summary>
    public static class AppRuntimeCache
    {
        public static string tool_lang;
    }
}
