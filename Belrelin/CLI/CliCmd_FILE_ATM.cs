/*
 * Handles FILE ATM <in_file> and its two export sub-commands. The ATM node only stores the input
 * path. EXP_NVDS and EXP_FW read that path from their parent, fail with FileNotFound if the file
 * is missing, and take the output path, plus a label for EXP_FW, from fixed token positions. Their
 * Run calls the matching AtmMeasure decoder, treating a return of 1 as success and anything else
 * as failure.
 */
using Belrelin.Lib;

namespace Belrelin.CLI
{
    [CliCmdDescAttribute(
    "ATM", typeof(CliCmd_FILE), CliCmdStatus.Active
    )]
    class CliCmd_FILE_ATM : CliCmd_Base
    {
        /// <summary>
        /// Read by the EXP_NVDS and EXP_FW children through parent; no existence check is made at
        /// this level.
        /// </summary>
        public string file_path = "";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            // Consumes the ATM keyword and the path, so the sub-command starts two tokens on.
            file_path = param[arg_start_index + 1];

            var ret = new SetParamRetVar()
            {
                msg = "success",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 2,
            };

            return ret;
        }
        public override ReturnVar<CommandStatus> Run()
        {
            var ret = new ReturnVar<CommandStatus>()
            {
                msg = "success",
                ret = CommandStatus.Success,
            };

            return ret;
        }
    }

    [CliCmdDescAttribute(
    "EXP_NVDS", typeof(CliCmd_FILE_ATM), CliCmdStatus.Active
    )]
    class CliCmd_FILE_ATM_EXP_NVDS : CliCmd_Base
    {
        public static string CMD = "FILE ATM <in_file> EXP_NVDS <out_file>";
        string input_file_path;
        string output_file_path;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            var ret = new SetParamRetVar()
            {
                msg = "no error",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1,
            };

            input_file_path = (this.parent as CliCmd_FILE_ATM).file_path;

            if (!System.IO.File.Exists(input_file_path))
            {
                ret.msg = input_file_path + " not exist!";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }

            // This is an absolute index, not relative to arg_start_index: for FILE ATM in.atm
            // EXP_NVDS out.bin, index 4 is out.bin. The increment puts the next start two past the
            // keyword.
            output_file_path = param[4];
            ret.next_task_start_index++;

            return ret;
        }
        public override ReturnVar<CommandStatus> Run()
        {
            var ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };

            // 1 is the only success code; any other value fails the command.
            int t_ret = AtmMeasure.Atm_DecodeFlashNvdsFileFromAtm(input_file_path, output_file_path);
            if (t_ret != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Export fw file failed.";
            }

            return ret;
        }
    }


    [CliCmdDescAttribute(
        "EXP_FW", typeof(CliCmd_FILE_ATM), CliCmdStatus.Active
        )]
    class CliCmd_FILE_ATM_EXP_FW : CliCmd_Base
    {
        public static string CMD = "FILE ATM <in_file> EXP_FW <out_file> <label>";
        string input_file_path;
        string output_file_path;
        string label;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            var ret = new SetParamRetVar()
            {
                msg = "no error",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1,
            };

            input_file_path = (this.parent as CliCmd_FILE_ATM).file_path;

            if (!System.IO.File.Exists(input_file_path))
            {
                ret.msg = input_file_path + " not exist!";
                ret.ret = CommandStatus.FileNotFound;
                return ret;
            }

            // Token layout is FILE(0) ATM(1) in(2) EXP_FW(3) out(4) label(5). With arg_start_index
            // 3, the two increments leave the next start at 6.
            output_file_path = param[4];
            ret.next_task_start_index++;

            label = param[5];
            ret.next_task_start_index++;

            return ret;
        }
        public override ReturnVar<CommandStatus> Run()
        {
            var ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };

            int t_ret = AtmMeasure.Atm_DecodeFlashFileFromAtm(input_file_path, output_file_path, label);
            if (t_ret != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Export fw file failed.";
            }

            return ret;
        }
    }
}
