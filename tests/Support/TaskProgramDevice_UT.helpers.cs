/*
 * Each predicate scans the OpenocdInfo list for an entry of one subclass whose field matches the
 * argument (bin name, OTP bit index, secure journal tag), and returns false on an empty list.
 */
using System.Collections.Generic;
using Belrelin.Lib;

namespace Belrelin.UnitTest
{
    /// <summary>
    /// The rest of TaskProgramDevice_UT: lookups into the list that MpProgramBins received.
    /// </summary>
    public partial class TaskProgramDevice_UT
    {
        private static bool has_program_info(List<OpenocdInfo> infos, string bin_name)
        {
            return infos.Exists(x => x is ProgramInfo pi && pi.bin_name == bin_name);
        }

        private static bool has_otp_bits(List<OpenocdInfo> infos, byte index)
        {
            // Matches when any ProgramHwOtpBits entry lists the index among its indexes, even
            // alongside other indexes.
            return infos.Exists(x => x is ProgramHwOtpBits bits && bits.indexes.Contains(index));
        }

        private static bool has_sec_jrnl_tag(List<OpenocdInfo> infos, byte tag)
        {
            return infos.Exists(x => x is ProgramSecureJournalTag t && t.tag == tag);
        }
    }
}
