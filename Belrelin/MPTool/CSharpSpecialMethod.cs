/*
 * Reports the calling method's name and formats numbers as English ordinals.
 */
namespace Belrelin.MPTool
{
    using System;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;

    public static class CSharpSpecialMethod
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentFunction()
        {
            StackTrace stackTrace = new StackTrace();
            // Frame 1 is the caller, since frame 0 is this method.
            StackFrame frame = stackTrace.GetFrame(1);
            return frame.GetMethod().Name;
        }

        public static string GetOrdinal(uint n)
        {
            // The leading n is read before n %= 10 runs, so 23 gives "23rd"; 112 hits the teens
            // test, giving "112th".
            string result = n + (((n / 10) % 10 == 1) ? "th"
                : (((n %= 10) >= 1) && (n <= 3)) ? (n < 2 ? "st" : n < 3 ? "nd" : "rd")
            : "th");
            return result;
        }

        public static string GetOrdinal(int num)
        {
            // Zero and negatives come back with no suffix.
            return (num <= 0) ? num.ToString() : GetOrdinal(Convert.ToUInt32(num));
        }
    }
}
