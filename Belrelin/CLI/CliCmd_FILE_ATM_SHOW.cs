/*
 * Prints the layout recorded in an .atm file to the console. SetParameter takes the path from the
 * parent FILE ATM command and only checks that the file exists. Run parses the file through the
 * CLib service and prints each section only when the parsed object reports it present.
 */
using Belrelin.Lib;
using System;
using System.IO;
using System.Linq;
using static Belrelin.Lib.TLV;

namespace Belrelin.CLI
{
    // cmd=FILE_ATM_SHOW
    [CliCmdDescAttribute("SHOW", typeof(CliCmd_FILE_ATM), CliCmdStatus.Active)]
    class CliCmd_FILE_ATM_SHOW : CliCmd_Base
    {
        private string file_path;
        public static string CMD = "FILE ATM <file> SHOW";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar()
            {
                msg = "no error",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1,
            };
            // The path comes from the parent command, so the parent must be a CliCmd_FILE_ATM;
            // apart from the SHOW word, no argument of its own is consumed.
            file_path = (parent as CliCmd_FILE_ATM).file_path;
            if (!File.Exists(file_path))
            {
                ret.msg = file_path + " not exist!";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }
            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };
            AtmFile atmfileobj = DI.DIMgr.get<CLib>().GetAtmFileInfor(file_path);
            // A null result from GetAtmFileInfor is the only parse failure reported, and in that
            // case nothing is printed.
            if (atmfileobj == null)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Parsing file failed";
                return ret;
            }
            Console.WriteLine("family={0}", atmfileobj.family);
            Console.WriteLine("name={0}", atmfileobj.name);

            // The NVDS, MP, RRAM and flash sections are each tested on their own and printed in
            // this fixed order.
            if (atmfileobj.has_nvds)
            {
                Console.WriteLine("NVDS root address= 0x{0:X}", atmfileobj.nvds_root_address);
                Console.WriteLine("NVDS start= 0x{0:X}", atmfileobj.nvds_start);
                Console.WriteLine("NVDS size= 0x{0:X}", atmfileobj.nvds_size);
            }

            // The MP block is keyed on a nonzero size rather than a flag, so a region of size 0 is
            // not printed at all.
            if (atmfileobj.mp_region_size != 0)
            {
                Console.WriteLine("MP region start= 0x{0:X}", atmfileobj.mp_region_start);
                Console.WriteLine("MP region size= 0x{0:X}", atmfileobj.mp_region_size);
                Console.WriteLine("MP region lock size= 0x{0:X}", atmfileobj.mp_region_lock_size);
            }
            if (atmfileobj.has_rram)
            {
                foreach (var item in atmfileobj.rrams)
                {
                    Console.WriteLine("{0}'s RRAM address= 0x{1:X}",item.name,item.rram_address);
                    Console.WriteLine("{0} start= 0x{1:X}",item.name,item.start);
                    Console.WriteLine("{0} size= 0x{1:X}",item.name,item.size);
                }
            }
            if (atmfileobj.has_flash)
            {
                Console.WriteLine("Flash address= 0x{0:X}", atmfileobj.flash_address);
                for (var i = 0; i < atmfileobj.flashs.Count(); i++)
                {
                    Console.WriteLine("{0}'s address= 0x{1:X} in Flash", atmfileobj.flashs[i].name, atmfileobj.flashs[i].address);
                    Console.WriteLine("{0}'s start= 0x{1:X} in Flash", atmfileobj.flashs[i].name, atmfileobj.flashs[i].start);
                    Console.WriteLine("{0}'s size= 0x{1:X} in Flash", atmfileobj.flashs[i].name, atmfileobj.flashs[i].size);
                }
            }
            // Partition values are strings. One that parses as a decimal uint is shown in hex
            // ("4096" prints as 0x1000); anything else, including text already starting with 0x,
            // is printed unchanged.
            if (atmfileobj.partition_map != null)
            {
                Console.WriteLine("Partition Map:");
                foreach (var item in atmfileobj.partition_map)
                {
                    uint temp;
                    if (!uint.TryParse(item.Value, out temp))
                    {
                        Console.WriteLine("\t{0}={1}", item.Key, item.Value);
                        continue;
                    }
                    Console.WriteLine("\t{0}=0x{1:X}", item.Key, temp);
                }
                Console.WriteLine();
            }
            return ret;
        }
    }
}
