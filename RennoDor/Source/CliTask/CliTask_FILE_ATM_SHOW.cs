/*
 * CLI task that prints a summary of an .atm file to the console. SetParameter stores the path and
 * flags a missing file as FileNotFound. Run fetches the family, name, firmware, NVDS and MP region
 * details from AtmMeasure in one call and prints each section only when it is present.
 */
using Belrelin.MPTool;
using System;
using System.Text;

namespace RennoDor.Source.CliTask
{
    class CliTask_FILE_ATM_SHOW : CliTask_Base
    {
        public static String CMD = "FILE ATM <file> SHOW";
        private String file_path;

        public override ReturnVar<CommandStatus> SetParameter(String[] param)
        {
            var ret = new ReturnVar<CommandStatus> { msg = "", ret = CommandStatus.Success};
            file_path = param[2];
            // There is no early return, but file_path is set either way and only the status
            // differs.
            if (!System.IO.File.Exists(file_path))
            {
                ret.msg = file_path + " not exist!";
                ret.ret = CommandStatus.FileNotFound;
            }
            return ret;
        }

        public override ReturnVar<bool> Run()
        {
            ReturnVar<bool> ret = new ReturnVar<bool> { ret = true, msg = "" };
            // Both buffers start with a capacity of 100, and that capacity is passed as the size
            // of the buffer the native call writes into.
            StringBuilder family = new StringBuilder(100);
            StringBuilder name = new StringBuilder(100);
            Boolean is_fw_exist;
            UInt32 flash_address, fw_start, fw_size;
            Boolean is_nvds_exist;
            UInt32 nvds_start, nvds_size;
            UInt32 mp_region_addr, mp_region_size, mp_region_lock_size;
            AtmMeasure.Atm_GetAtmFileInfor(file_path, family, (UInt32)family.Capacity, name, (UInt32)name.Capacity,
                out is_fw_exist, out flash_address, out fw_start, out fw_size,
                out is_nvds_exist, out nvds_start, out nvds_size,
                out mp_region_addr, out mp_region_size, out mp_region_lock_size);
            Console.WriteLine("family={0}", family.ToString());
            Console.WriteLine("name={0}", name.ToString());

            if (is_fw_exist)
            {
                // X prints unpadded upper-case hex, so a size of 128000 shows as 0x1F400.
                Console.WriteLine("FW start= 0x{0:X}", fw_start);
                Console.WriteLine("FW size= 0x{0:X}", fw_size);
                Console.WriteLine("Flash address= 0x{0:X}", flash_address);
            }
            if (is_nvds_exist)
            {
                Console.WriteLine("NVDS start= 0x{0:X}", nvds_start);
                Console.WriteLine("NVDS size= 0x{0:X}", nvds_size);
            }
            // The MP region block appears only when its size is nonzero, because that section has
            // no separate presence flag.
            if (mp_region_size != 0)
            {
                Console.WriteLine("MP region start= 0x{0:X}", mp_region_addr);
                Console.WriteLine("MP region size= 0x{0:X}", mp_region_size);
                Console.WriteLine("MP region lock size= 0x{0:X}", mp_region_lock_size);
            }
            return ret;
        }
    }

}
