using Xunit.Sdk;

namespace Belrelin.Test
{
    /// <summary>
    /// Assert.Equal for an entry of a loop: a failure names the index of the entry that differs.
    /// </summary>
    public static class AssertInLoop
    {
        public static void Equal<T>(int index, T expected, T actual)
        {
            if (!Equals(expected, actual))
            {
                throw new XunitException($"Entry {index} differs.\nExpected: {expected}\nActual:   {actual}");
            }
        }
    }
}
