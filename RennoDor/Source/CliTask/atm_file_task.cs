/*
 * Implements three FILE ATM subcommands that act on the ATM file path held by the parent
 * CliCmd_FILE_ATM node. Each SetParameter copies that path and fails with FileNotFound if the file
 * is missing. EXP_NVDS and EXP_FW decode a section of the ATM file into an output file, and their
 * decode calls signal success with the value 1. SHOW parses the file and prints its layout to the
 * console. Argument positions are absolute: "FILE ATM <in_file> EXP_xx <out_file>" puts the output
 * path at param[4].
 */
using Belrelin.Common;
using Belrelin.MPTool;
using Belrelin.MPTool.MppmBase;
using System;
using System.Linq;

namespace RennoDor.Source.CliTask
{
    [CliCmdDesc("EXP_NVDS", typeof(CliCmd_FILE_ATM))]
    class CliCmd_FILE_ATM_EXP_NVDS : CliCmd_Base
    {
        private string input_file_path = null;
        private string output_file_path = null;
        public static String CMD = "FILE ATM <in_file> EXP_NVDS <out_file>";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar
            {
                msg = "no error",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1,
            };
            // The path comes from the parent node, so this command only works when nested under
            // FILE ATM.
            this.input_file_path = (this.parent as CliCmd_FILE_ATM).file_path;
            if (!System.IO.File.Exists(input_file_path))
            {
                ret.msg = this.input_file_path + " not exist!";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }

            // Only the output path is consumed here, so next_task_start_index ends at
            // arg_start_index + 2.
            this.output_file_path = param[4];
            ret.next_task_start_index++;

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };

            // Decodes the NVDS section of the ATM file into the output file; any return other than
            // 1 is reported as a failure.
            if (1 != AtmMeasure.Atm_DecodeFlashNvdsFileFromAtm(this.input_file_path, this.output_file_path))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Export fw file failed.";
            }

            return ret;
        }
    }

    [CliCmdDesc("EXP_FW", typeof(CliCmd_FILE_ATM))]
    class CliCmd_FILE_ATM_EXP_FW : CliCmd_Base
    {
        public static string CMD = "FILE ATM <in_file> EXP_FW <out_file>";

        private string input_file_path = null;
        private string output_file_path = null;
        /// <summary>
        /// Passed to the flash decoder together with the two paths to pick what is exported.
        /// </summary>
        private string label = null;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar
            {
                msg = "no error",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1,
            };

            this.input_file_path = (this.parent as CliCmd_FILE_ATM).file_path;
            if (!System.IO.File.Exists(input_file_path))
            {
                ret.msg = this.input_file_path + " not exist!";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }

            this.output_file_path = param[4];
            ret.next_task_start_index++;

            // The label follows the output path at param[5], so this form consumes two arguments
            // after its keyword.
            label = param[5];
            ret.next_task_start_index++;

            return ret;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };

            // Decodes the flash content chosen by label into the output file, and returns 1 on
            // success.
            if (1 != AtmMeasure.Atm_DecodeFlashFileFromAtm(input_file_path, output_file_path, label))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Export fw file failed.";
            }

            return ret;
        }
    }

    [CliCmdDesc("SHOW", typeof(CliCmd_FILE_ATM))]
    class CliCmd_FILE_ATM_SHOW : CliCmd_Base
    {
        public static string CMD = "FILE ATM <file> SHOW";
        private string file_path = null;

        /// <summary>
        /// SHOW takes no extra arguments, so only its keyword is consumed and the next index is
        /// arg_start_index + 1.
        /// </summary>
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar
            {
                msg = "no error",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1,
            };

            this.file_path = (this.parent as CliCmd_FILE_ATM).file_path;
            if (!System.IO.File.Exists(file_path))
            {
                ret.msg = this.file_path + " not exist!";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }

            return ret;
        }
        
        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };

            // A null result means the file couldn't be parsed, and nothing is printed in that
            // case.
            AtmMeasure.AtmFile atmFile = AtmMeasure.GetAtmFileInfor(this.file_path);
            if (atmFile == null)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Parsing file failed";
                return ret;
            }
            Console.WriteLine("family={0}", atmFile.family);
            Console.WriteLine("name={0}", atmFile.name);
            // Each group is printed only when the file reports it; addresses and sizes are shown
            // in hex, so a flash start of 65536 prints as "FW start= 0x10000".
            if (atmFile.has_flash)
            {
                Console.WriteLine("FW start= 0x{0:X}", atmFile.flash_start);
                Console.WriteLine("FW size= 0x{0:X}", atmFile.flash_size);
                Console.WriteLine("Flash address= 0x{0:X}", atmFile.flash_address);
            }
            if (atmFile.has_nvds)
            {
                Console.WriteLine("NVDS root address= 0x{0:X}", atmFile.nvds_root_address);
                Console.WriteLine("NVDS start= 0x{0:X}", atmFile.nvds_start);
                Console.WriteLine("NVDS size= 0x{0:X}", atmFile.nvds_size);
            }

            // The MP region counts as present only when its size is nonzero, since it has no flag
            // of its own.
            if (atmFile.mp_region_size != 0)
            {
                Console.WriteLine("MP region start= 0x{0:X}", atmFile.mp_region_start);
                Console.WriteLine("MP region size= 0x{0:X}", atmFile.mp_region_size);
                Console.WriteLine("MP region lock size= 0x{0:X}", atmFile.mp_region_lock_size);
            }

            if (atmFile.has_rram)
            {
                // Prints one address/start/size triple per RRAM entry, labelled with the entry's
                // name.
                foreach(var i in atmFile.rrams)
                {
                    Console.WriteLine("{0}'s RRAM address= 0x{1:X}", i.name, i.rram_address);
                    Console.WriteLine("{0} start= 0x{1:X}", i.name, i.start);
                    Console.WriteLine("{0} size= 0x{1:X}", i.name, i.size);
                }
            }
            
            if (atmFile.has_flash)
            {
                // User OTA flash entries are labelled by their zero-based position in the list.
                for (int i = 0; i < atmFile.flashs.Count(); i++)
                {
                    Console.WriteLine("User OTA {0}'s address= 0x{1:X}", i, atmFile.flashs[i].address);
                    Console.WriteLine("User OTA {0}'s start= 0x{1:X}", i, atmFile.flashs[i].start);
                    Console.WriteLine("User OTA {0}'s size= 0x{1:X}", i, atmFile.flashs[i].size);
                }
            }

            return ret;
        }
    }
}
