/*
 * Holds the RF channel test plan: three on/off flags saying which test slots are enabled, and a
 * table of 16 rows with three channel numbers each. count_test_ch counts the enabled flags, and
 * one_more_channel_testing turns that count into a yes/no answer.
 */
using Belrelin.Common;
using Belrelin.DI;
using NLog;
using System.Runtime.ExceptionServices;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Serialization;

namespace Belrelin.GUI
{
    public class MPSettingTeseter_RFChannel
    {
        /// <summary>
        /// Matches the length of is_ch_test and of each channel row built by the constructor, but
        /// the methods below count by the array length rather than this constant.
        /// </summary>
        public const int CHANNEL_COUNTS = 3;
        public bool[] is_ch_test;

        public int[][] channel;

        public MPSettingTeseter_RFChannel()
        {
            is_ch_test = new bool[] { true, true, true };
            // The table is jagged: 16 rows, each its own three-element array.
            channel = new int[16][];
            channel[0] = new int[3] { 0, 12, 29 };
            channel[1] = new int[3] { 5, 17, 34 };
            channel[2] = new int[3] { 10, 22, 39 };
            channel[3] = new int[3] { 15, 27, 4 };
            channel[4] = new int[3] { 20, 32, 9 };
            channel[5] = new int[3] { 25, 37, 14 };
            channel[6] = new int[3] { 30, 2, 19 };
            channel[7] = new int[3] { 35, 7, 24 };
            channel[8] = new int[3] { 3, 14, 29 };
            channel[9] = new int[3] { 8, 19, 34 };
            channel[10] = new int[3] { 13, 24, 39 };
            channel[11] = new int[3] { 18, 29, 4 };
            channel[12] = new int[3] { 23, 34, 9 };
            channel[13] = new int[3] { 28, 39, 14 };
            channel[14] = new int[3] { 33, 4, 19 };
            channel[15] = new int[3] { 38, 9, 24 };
        }

        public int count_test_ch()
        {
            int output = 0;
            // For example, flags {true, false, true} give 2. If is_ch_test is replaced with a
            // longer or shorter array, the whole array is counted.
            for (int i = 0; i < is_ch_test.Length; i++)
            {
                if (is_ch_test[i])
                {
                    output++;
                }
            }
            return output;
        }
        // summary
        // at least one testing channel is true
        public bool one_more_channel_testing()
        {
            // Returns false only when every flag is false, or when the array is empty.
            return count_test_ch() > 0;
        }
    }
}
