namespace Belrelin.Lib
{
    public static class GlobalValue
    {
        /// <summary>
        /// Passed as the secure debug PEM when none is used.
        /// </summary>
        public static readonly string NO_SECURE_DEBUG_FILE = "";
    }
}
