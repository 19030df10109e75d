/*
 * CLI task that extracts the NVDS data of an .atm file into a new file through AtmMeasure. Token 2
 * is the input, which must exist, and token 4 is the output path. Run succeeds only when the
 * native call returns 1.
 */
using Belrelin.MPTool;
using System;

namespace RennoDor.Source.CliTask
{
    class CliTask_FILE_ATM_EXP_NVDS : CliTask_Base
    {
        public static String CMD = "FILE ATM <in_file> EXP_NVDS <out_file>";
        private String input_file_path;
        private String output_file_path;

        public override ReturnVar<CommandStatus> SetParameter(String[] param)
        {
            var ret = new ReturnVar<CommandStatus> { msg = "", ret = CommandStatus.Success };
            // Token 2 sits between FILE ATM and EXP_NVDS in the command, and token 4 follows
            // EXP_NVDS; only the input is checked.
            input_file_path = param[2];
            if (!System.IO.File.Exists(input_file_path))
            {
                ret.msg = input_file_path + " not exist!";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }

            output_file_path = param[4];

            return ret;
        }

        public override ReturnVar<bool> Run()
        {
            ReturnVar<bool> ret = new ReturnVar<bool> { ret = true, msg = "" };

            ret.ret = AtmMeasure.Atm_DecodeFlashNvdsFileFromAtm(input_file_path, output_file_path) == 1;
            if (!ret.ret)
            {
                ret.msg = "Export fw file failed.";
            }

            return ret;
        }
    }

}
