using System.Collections.Generic;

namespace Belrelin.Lib
{
    /// <summary>
    /// One entry of the program list that CLib turns into text for the native programmer.
    /// </summary>
    public interface OpenocdInfo
    {
    }

    /// <summary>
    /// A bin written to a storage region ("storage" line). A struct, so List.Remove compares it
    /// field by field.
    /// </summary>
    public struct ProgramInfo : OpenocdInfo
    {
        public uint bin_addr;
        public uint region_start;
        public uint region_size;
        public uint storage_base_address;
        public string bin_name;
        public string bin_file;
        public string write_type;
    }

    /// <summary>
    /// HW OTP bits to set ("hw_otp" line).
    /// </summary>
    public class ProgramHwOtpBits : OpenocdInfo
    {
        public List<byte> indexes;
    }

    /// <summary>
    /// One secure-journal tag; all tags of a list go into one journal image.
    /// </summary>
    public class ProgramSecureJournalTag : OpenocdInfo
    {
        public byte tag;
        public byte status;
        public byte[] data;
        public bool locked;
    }
}
