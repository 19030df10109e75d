using Belrelin.Common;
using Belrelin.DI;
using Belrelin.Lib;
using Belrelin.XML;
using System;

namespace Belrelin.CLI
{
    //<Command Syntax = "Atm CLI" Name = "APT &lt;DevID&gt; DUT SECJRNL PRIVATEKEY &lt;SLOT_INDEX&gt; &lt;SLOT_KEY&gt;" Type = "command or operation" Description = "Program private key to secure journal, see \&quot;ADDR/PROG_SERJRNL/PRIVATEKEY/VALUE\&quot;">
    //    <Option Syntax = "&lt;SLOT_INDEX&gt;"
    //            Description = "Slot entry index, ADDR/PROG_SERJRNL/PRIVATEKEY/SLOT_INDEX.Valid value range [0~3]."/>
    //    <Option Syntax = "&lt;SLOT_KEY&gt;"
    //            Description = "Binary value of private key in hex, must be 32 bytes, ADDR/PROG_SERJRNL/PRIVATEKEY/VALUE."/>
    //</Command>

    [CliCmdDesc("PRIVATEKEY", typeof(CliCmd_APT_DUT_SECJRNL))]
    class CliCmd_APT_DUT_SECJRNL_PRIVATEKEY : CliCmd_Base
    {

        /// <summary>
        /// Writes a private key into one slot of the secure journal on device devid.
        /// </summary>
        public ushort devid = 0;
        public static string CMD = "APT <DevID> DUT SECJRNL PRIVATEKEY <SLOT_INDEX> <KEY>";
        byte slot_index = 0;
        byte[] key;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            var result = new SetParamRetVar() { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };
            if (!ushort.TryParse(param[1], out devid))
            {
                result.msg = "param 1 is not device id";
                result.ret = CommandStatus.InvalidParameter;
                return result;
            }

            // The slot index is at param[5] and the key at param[6]; each is checked for presence
            // separately so the error message names the missing one.
            if (param.Length < 6)
            {
                result.msg = CMD + "\nessential parameter <SLOT_INDEX> missing.";
                result.ret = CommandStatus.InvalidParameter;
                return result;
            }


            // Only the byte format is checked here. The slot range and the key length are left to
            // PrisaRenWritePrivateKey.
            if (!DataConverter.StrToByte(param[5], out slot_index))
            {
                result.msg = CMD + "\nformat of <SLOT_INDEX> is invalid.";
                result.ret = CommandStatus.InvalidParameter;
                return result;
            }
            // Each parsed argument moves the next task start by one, so after a full parse the
            // start is three words past arg_start_index.
            result.next_task_start_index++;


            if (param.Length < 7)
            {
                result.msg = CMD + "\nessential parameter <KEY> missing.";
                result.ret = CommandStatus.InvalidParameter;
                return result;
            }


            // The key is given as a hex string and converted to raw bytes.
            if (!DataConverter.HexStringToByteArray(param[6], out key))
            {
                result.msg = CMD + "\nformat of <KEY> is invalid.";
                result.ret = CommandStatus.InvalidParameter;
                return result;
            }
            result.next_task_start_index++;


            return result;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            // The message from the device call is passed on unchanged, on both success and
            // failure.
            var t = AtmMeasure.PrisaRenWritePrivateKey(devid, slot_index, key);
            return new ReturnVar<CommandStatus>()
            {
                ret = t.ret ? CommandStatus.Success : CommandStatus.Fail,
                msg = t.msg,
            };
        }
    }
}
