/*
 * Settings commands that write into the shared CliGlobalValue.Inst object and persist it at once
 * with save_values(), so a value set by one command line is still in place for later ones.
 * SET_SECURE_DEBUG_PEM and CHIP_TYPE each take one argument right after their own token and
 * consume it. The two LOG commands take none and only switch the interface-log flag. SetParameter
 * only captures the argument; nothing is written until Run.
 */
using Belrelin.Common;
using Belrelin.XML;
using System;

namespace Belrelin.CLI
{
    [CliCmdDesc("SET_SECURE_DEBUG_PEM", typeof(CliCmd_Global))]
    class CliCmd_Global_SetSecureDebugPem : CliCmd_Base
    {
        public static string CMD = "GLOBAL SET_SECURE_DEBUG_PEM <pemfile>";
        private string pemfile = "";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };
            // The value must sit at arg_start_index + 1. With SET_SECURE_DEBUG_PEM at index 1, the
            // line needs at least 3 tokens; otherwise the usage string CMD is returned as the
            // message.
            if (param.Length < arg_start_index + 2)
            {
                setParamRetVar.msg = CMD;
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            // The path is stored as given; it is not opened here.
            this.pemfile = param[arg_start_index + 1];
            // Skips past the consumed value, so the next index is arg_start_index + 2, and the
            // runner stops if that is the end of the line.
            setParamRetVar.next_task_start_index++;
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> returnVar = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };
            CliGlobalValue.Inst.secure_debug.pemfile = this.pemfile;
            CliGlobalValue.Inst.save_values();

            return returnVar;
        }
    }


    [CliCmdDesc("CHIP_TYPE", typeof(CliCmd_Global))]
    class CliCmd_Global_ChipType : CliCmd_Base
    {
        public static string support_chip_type = "<Atm2|Atm3|Atm33>";
        public static string CMD = "GLOBAL CHIP_TYPE " + support_chip_type;
        private ROM_VERSION rom_version;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };
            if (param.Length < arg_start_index + 2)
            {
                setParamRetVar.msg = CMD;
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }
            // Matching ignores case because of ToUpper. ATM2 and ATM3 share one ROM version, and
            // ATM34 is accepted as well.
            switch (param[arg_start_index + 1].ToUpper())
            {
                case "ATM2":
                case "ATM3":
                    this.rom_version = ROM_VERSION.Sydney2_3;
                    break;
                case "ATM33":
                    this.rom_version = ROM_VERSION.Paris_B0;
                    break;
                case "ATM34":
                    this.rom_version = ROM_VERSION.Perth;
                    break;
                // Any other chip name stops the parse with InvalidParameter, so Run is never
                // reached and the stored ROM version stays as it was.
                default:
                    setParamRetVar.msg = $"Chip type need ";
                    setParamRetVar.ret = CommandStatus.InvalidParameter;
                    return setParamRetVar;
            }

            setParamRetVar.next_task_start_index++;
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> returnVar = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };
            // Only this assignment and save_values() take effect; the success value returned below
            // is built anew.
            CliGlobalValue.Inst.rom_version = rom_version;
            CliGlobalValue.Inst.save_values();
            return new ReturnVar<CommandStatus> { msg = $"success", ret = CommandStatus.Success };
        }
    }


    [CliCmdDesc("HIDE_INTERFACE_LOG", typeof(CliCmd_Log))]
    class CliCmd_Log_HideInterfaceLog : CliCmd_Base
    {
        public static string CMD = "LOG HIDE_INTERFACE_LOG";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> returnVar = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };
            // Persisting the flag makes the hidden state last beyond this command line.
            CliGlobalValue.Inst.is_print_interface_log = false;
            CliGlobalValue.Inst.save_values();
            return new ReturnVar<CommandStatus> { msg = $"success", ret = CommandStatus.Success };
        }
    }

    [CliCmdDesc("DISPLAY_INTERFACE_LOG", typeof(CliCmd_Log))]
    class CliCmd_Log_DisplayInterfaceLog : CliCmd_Base
    {
        public static string CMD = "LOG DISPLAY_INTERFACE_LOG";

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> returnVar = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };
            // Reverses HIDE_INTERFACE_LOG and persists the change the same way.
            CliGlobalValue.Inst.is_print_interface_log = true;
            CliGlobalValue.Inst.save_values();
            return new ReturnVar<CommandStatus> { msg = $"success", ret = CommandStatus.Success };
        }
    }

}
