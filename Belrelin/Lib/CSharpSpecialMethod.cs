/*
 * Two static helpers: one reads the call stack to return the name of the method that called it,
 * the other turns a number into English ordinal text such as "1st" or "12th".
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Belrelin.Lib
{
    public static class CSharpSpecialMethod
    {
        /// <summary>
        /// NoInlining keeps this method in its own stack frame, so frame 1 is its caller; if it
        /// were inlined, frame 1 would be the caller's caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentFunction()
        {
            StackTrace stackTrace = new StackTrace();
            StackFrame stackFrame = stackTrace.GetFrame(1);
            return stackFrame.GetMethod().Name;
        }

        /// <summary>
        /// Gets the ordinal abbreviation for the given number.
        /// </summary>
        /// <param name="n">The number to get the ordinal abbreviation for.</param>
        /// <returns>The ordinal abbreviation for the given number.</returns>
        public static string GetOrdinal(uint n)
        {
            string num = n.ToString();
            string ord;

            // A tens digit of 1 always takes "th": 112 gives (112/10)%10 = 1, so "112th".
            if (((n / 10) % 10) == 1)
            {
                ord = "th";
            }
            else
            {
                // Otherwise the last digit picks the suffix: 22 gives 2, so "22nd".
                switch (n % 10)
                {
                    case 1:
                        ord = "st";
                        break;
                    case 2:
                        ord = "nd";
                        break;
                    case 3:
                        ord = "rd";
                        break;
                    default:
                        ord = "th";
                        break;
                }
            }

            return num + ord;
        }

        public static string GetOrdinal(int num)
        {
            // Zero and negatives come back as bare digits, so 0 gives "0" and -3 gives "-3";
            // positives go through the unsigned overload.
            return (num <= 0) ? num.ToString() : GetOrdinal((uint)num);
        }
    }
}
