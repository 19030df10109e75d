/*
 * Implements command-line subcommands that each parse their tokens in SetParameter and then act in
 * Run, tagged through CliCmdDesc with a keyword and the command type they nest under (null for the
 * GLOBAL root). GLOBAL subcommands put a chip type or PEM file paths into the shared
 * CliGlobalValue.Inst and call save_values. FILE subcommands write a USERBIN XML file or a
 * tag-free NVDS file to a path taken from their parent command. APT DUT subcommands dump RRAM, OTP
 * or secure-journal NVDS data from a device through AtmMeasure into a temporary file, look up one
 * TLV tag and print it, or pass OTP indexes and private keys to the device. SetParameter returns
 * next_task_start_index, the position of the next keyword, so each class must advance it by
 * exactly the tokens it consumed.
 */
using Belrelin.Common;
using Belrelin.MPTool;
using BelrelinCommonLib;
using JalraNor;
using Microsoft.Win32;
using MpApilibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RennoDor.Source.CliTask
{
    /// <summary>
    /// Records a programmed PEM file path; SetParameter only keeps the path, and the shared setting
    /// changes and is saved only when Run executes.
    /// </summary>
    [CliCmdDesc("SET_PROGRAMMED_PEM", typeof(CliCmd_Global))]
    class CliCmd_Global_SetProgrammedPem : CliCmd_Base
    {
        /// <summary>
        /// Holds the path between SetParameter and Run; it stays empty if parsing failed.
        /// </summary>
        string programmed_pemfile = "";
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };
            
            // The PEM path is the token right after the keyword, so the array must reach index
            // arg_start_index + 1. For example, with GLOBAL at 0 and the keyword at 1, "GLOBAL
            // SET_PROGRAMMED_PEM key.pem" has length 3 and passes, while a length of 2 fails with
            // the usage string as the message.
            if (param.Length < arg_start_index +2)
            {
                setParamRetVar.msg = CMD;
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            programmed_pemfile = param[arg_start_index +1];
            // Consumes the path token, so the next keyword is looked for at arg_start_index + 2.
            setParamRetVar.next_task_start_index += 1;
            return setParamRetVar;

        }

        public override ReturnVar<CommandStatus> Run()
        {

            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "no error" };
            // Writes into the process-wide CliGlobalValue instance. save_values is called right
            // after, so the saved settings include the new path.
            CliGlobalValue.Inst.secure_debug.programmed_pemfile = programmed_pemfile;
            CliGlobalValue.Inst.save_values();
            return ret;
        }

        public static string CMD = "GLOBAL SET_PROGRAMMED_PEM <pemfile>";
    }

    /// <summary>
    /// Takes no arguments beyond its keyword; it resets the stored programmed PEM path to an empty
    /// string and saves.
    /// </summary>
    [CliCmdDesc("CLEAN_PROGRAMMED_PEM", typeof(CliCmd_Global))]
    class CliCmd_Global_CleanProgrammedPem : CliCmd_Base
    {
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {

            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "no error" };
            CliGlobalValue.Inst.secure_debug.programmed_pemfile = "";
            CliGlobalValue.Inst.save_values();
            return ret;
        }

        public static string CMD = "GLOBAL CLEAN_PROGRAMMED_PEM";
    }


    /// <summary>
    /// Writes a USERBIN XML file to the path that was given to the parent FILE USERBIN command.
    /// </summary>
    [CliCmdDesc("GENTEMP", typeof(CliCmd_FILE_USERBIN))]
    class CliCmd_FILE_USERBIN_GENTEMP : CliCmd_Base
    {

        string output_file_path = null;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar { msg = "no error", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };
            // Reads the path from the parent, so the parent's SetParameter must have run first.
            // The as-cast gives null under any other parent type, and reading file_path from it
            // then throws NullReferenceException.
            output_file_path = (parent as CliCmd_FILE_USERBIN).file_path;
            return setParamRetVar;
        }


        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> set_Ret = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };

            // Builds a UserBins holding a single Bin entry with a fixed name, path, address and
            // region start and size, and nothing else.
            JalraNor.UserBins user_bin = new JalraNor.UserBins();
            user_bin.bins.Add(new JalraNor.Bin()
            {
                name = "TEST",
                path = @"Z:\test.bin",
                address = 0x5000,
                region_start = 0x5000,
                region_size = 0x1000
            });
            // XmlSer serializes the whole UserBins object to the output path. Its result is not
            // inspected, so Run reports Success unless the call throws.
            XmlSer.Inst.SerializeObject(output_file_path, user_bin);

            return set_Ret;
        }

        public static string CMD = "FILE USERBIN <in_file> GENTEMP";
    }

    /// <summary>
    /// Parent level for FILE USERBIN operations; it only captures the file name that its
    /// subcommands, such as GENTEMP, read from file_path.
    /// </summary>
    [CliCmdDesc("USERBIN", typeof(CliCmd_FILE))]
    class CliCmd_FILE_USERBIN : CliCmd_Base
    {
        public string file_path = "";
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            // Takes the token after USERBIN as the file path and returns arg_start_index + 2, so
            // the subcommand keyword comes right after the path. For example, "FILE USERBIN
            // bins.xml GENTEMP" with USERBIN at 1 stores bins.xml and points at index 3.
            file_path = param[arg_start_index + 1];
            return new SetParamRetVar() { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 2 };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            // Does nothing itself; the work happens in the subcommand.
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }


    /// <summary>
    /// Creates an NVDS file with no tags at the path captured by the parent FILE SECJRNL command.
    /// </summary>
    [CliCmdDesc("BLANK", typeof(CliCmd_FILE_SECJRNL))]
    class CliCmd_FILE_SECJRNL_BLANK : CliCmd_Base
    {
        public string file_path = "";
        public static string CMD = $"FILE SECJRNL <file> BLANK";
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            CliCmd_FILE_SECJRNL file_SECJRNL = parent as CliCmd_FILE_SECJRNL;
            // The parent dependency is the same as for GENTEMP: the path comes from the parent's
            // file_path, so the parent must have parsed it first.
            file_path = file_SECJRNL.file_path;

            return new SetParamRetVar() { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            // The NVDSFile gets an empty TLVCollection, so the written file carries no tags;
            // ToTmpFile writes it to file_path.
            NVDSFile EmptyNvdsFile = new NVDSFile { Tags = new TLVCollection() };
            EmptyNvdsFile.ToTmpFile(file_path);

            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }

    /// <summary>
    /// Root GLOBAL keyword with no parent type. It consumes only itself and leaves the work to the
    /// subcommands that name it as their parent.
    /// </summary>
    [CliCmdDesc("GLOBAL", null)]
    class CliCmd_Global : CliCmd_Base
    {
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            return new SetParamRetVar() { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }

    /// <summary>
    /// Follows the same flow as SET_PROGRAMMED_PEM but targets secure_debug.pemfile. The path is
    /// parsed here, then stored and saved in Run.
    /// </summary>
    [CliCmdDesc("SET_SECURE_DEBUG_PEM", typeof(CliCmd_Global))]
    class CliCmd_Global_SetSecureDebugPem : CliCmd_Base
    {
        string pemfile = "";
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar{ ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };
            // Requires the token after the keyword to exist; otherwise it returns InvalidParameter
            // with CMD as the usage message and leaves pemfile empty.
            if (param.Length < arg_start_index+2)
            {
                setParamRetVar.msg = CMD;
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            pemfile = param[arg_start_index + 1];
            setParamRetVar.next_task_start_index += 1;
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {

            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "no error" };
            // Only pemfile changes; programmed_pemfile in the same secure_debug settings keeps its
            // value.
            CliGlobalValue.Inst.secure_debug.pemfile = pemfile;
            CliGlobalValue.Inst.save_values();
            return ret;
        }

        public static string CMD = "GLOBAL SET_SECURE_DEBUG_PEM <pemfile>";
    }

    /// <summary>
    /// Resets secure_debug.pemfile to empty and saves; the programmed PEM path is left as it is.
    /// </summary>
    [CliCmdDesc("CLEAN_SECURE_DEBUG_PEM", typeof(CliCmd_Global))]
    class CliCmd_Global_CleanSecureDebugPem : CliCmd_Base
    {
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {

            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "no error" };
            CliGlobalValue.Inst.secure_debug.pemfile = "";
            CliGlobalValue.Inst.save_values();
            return ret;
        }

        public static string CMD = "GLOBAL CLEAN_SECURE_DEBUG_PEM";
    }





    /// <summary>
    /// Selects a ROM version from a chip name and stores it in CliGlobalValue.Inst.rom_version,
    /// then saves.
    /// </summary>
    [CliCmdDesc("CHIP_TYPE", typeof(CliCmd_Global))]
    class CliCmd_Global_ChipType : CliCmd_Base
    {
        public static string support_chip_type = "<Atm2|Atm3|Atm33>";
        public static string CMD = $"GLOBAL CHIP_TYPE {support_chip_type}";
        /// <summary>
        /// Assigned only in SetParameter; it keeps the enum default until a listed chip name is
        /// parsed.
        /// </summary>
        ROM_VERSION rom_version;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };

            if (param.Length < arg_start_index+2)
            {
                setParamRetVar.msg = CMD;
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            // Matching ignores case because the token is upper-cased first, so "atm33" selects
            // ROM_VERSION.Atm33, and both Atm2 and Atm3 select ROM_VERSION.Atm2. Any other token
            // returns InvalidParameter with next_task_start_index still at arg_start_index + 1.
            switch (param[arg_start_index + 1].ToUpper())
            {
                case "ATM2":
                case "ATM3":
                    rom_version = ROM_VERSION.Atm2;
                    break;
                case "ATM33":
                    rom_version = ROM_VERSION.Atm33;
                    break;
                case "ATM34":
                    rom_version = ROM_VERSION.Atm34;
                    break;
                default:
                    setParamRetVar.msg = "Chip type need ";
                    setParamRetVar.ret = CommandStatus.InvalidParameter;
                    return setParamRetVar;
            }

            setParamRetVar.next_task_start_index += 1;
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {

            ReturnVar<CommandStatus> set_Ret = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };
            // Stores and persists the chosen version; the returned status is Success.
            CliGlobalValue.Inst.rom_version = rom_version;

            CliGlobalValue.Inst.save_values();

            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }


    /// <summary>
    /// Parses the device id, start address and size of an RRAM NVDS dump. Run does nothing; the TAG
    /// subcommand performs the dump with its own parse of the same tokens.
    /// </summary>
    [CliCmdDesc("NVDS", typeof(CliCmd_APT_DUT_RRAM_DUMP))]
    class CliCmd_APT_DUT_RRAM_DUMP_NVDS : CliCmd_Base
    {
        public static string CMD = $"APT <DevID> DUT RRAM DUMP NVDS <addr> <size>";
        public uint addr = 0;
        public uint size = 0;
        public ushort devid = 0;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };
            // Positions are absolute rather than relative to arg_start_index: the device id is
            // param[1], as in "APT <DevID> ..." with APT at param[0]. ushort.TryParse accepts only
            // decimal values from 0 to 65535.
            if (!ushort.TryParse(param[1], out devid))
            {
                setParamRetVar.msg = $"param 1 is not device id";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

           
            // addr is param[6], so at least 7 tokens are needed. Counting from CMD gives APT 0,
            // DevID 1, DUT 2, RRAM 3, DUMP 4, NVDS 5, addr 6 and size 7.
            if (param.Length < 7)
            {
                setParamRetVar.msg = $"{CMD}\nessential parameter <addr> missing.";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }
            if (!Belrelin.Common.DataConverter.StrToUInt32(param[6], ref addr))
            {
                setParamRetVar.msg = $"param 6 is not addr";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            // With NVDS at position 5 this moves the index from 6 to 7, and the size step moves it
            // to 8, where a TAG keyword would sit.
            setParamRetVar.next_task_start_index += 1;

            if (param.Length < 8)
            {
                setParamRetVar.msg = $"{CMD}\nessential parameter <addr> missing.";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }
            if (!Belrelin.Common.DataConverter.StrToUInt32(param[7], ref size))
            {
                setParamRetVar.msg = $"param 7 is not size";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            setParamRetVar.next_task_start_index += 1;
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }


    /// <summary>
    /// Dumps RRAM from the device into a temporary NVDS file, finds one tag by ID and prints its
    /// value to the console.
    /// </summary>
    [CliCmdDesc("TAG", typeof(CliCmd_APT_DUT_RRAM_DUMP_NVDS))]
    class CliCmd_APT_DUT_RRAM_DUMP_NVDS_TAG: CliCmd_Base
    {
        public static string CMD = $"APT <DevID> DUT RRAM DUMP NVDS <addr> <size> TAG <ID>";
        uint addr = 0;
        uint size = 0;
        uint tag = 0;
        public ushort devid = 0;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };
            // Re-parses devid, addr and size from the same absolute positions as the parent NVDS
            // command. The two therefore agree only while the token layout in CMD holds.
            if (!Belrelin.Common.DataConverter.StrToUInt16(param[1], ref devid))
            {
                setParamRetVar.msg = $"param 1 is not device id";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            if (!Belrelin.Common.DataConverter.StrToUInt32(param[6], ref addr))
            {
                setParamRetVar.msg = $"param 6 is not addr";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            if (!Belrelin.Common.DataConverter.StrToUInt32(param[7], ref size))
            {
                setParamRetVar.msg = $"param 7 is not size";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }


            // The tag ID is param[9], right after TAG at position 8, so 10 tokens are needed.
            if (param.Length < 10)
            {
                setParamRetVar.msg = $"{CMD}\nessential parameter <ID> missing.";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }
            if (!Belrelin.Common.DataConverter.StrToUInt32(param[9], ref tag,true))
            {
                setParamRetVar.msg = $"param 9 is not size";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }


            // Only the ID is consumed here, because the parent already advanced past addr and
            // size.
            setParamRetVar.next_task_start_index += 1;
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = $"no error" };
            // The dump target: its Path is handed to the device dump and then parsed back from the
            // same file.
            var nvds_file = EnhanceFile.GetAutoDeleteTempFileName(".nvds");
            // Atm_MpDumpRram returns 1 on success; any other value ends the command with Fail
            // before the file is read.
            var raw_ret = AtmMeasure.Atm_MpDumpRram(devid, nvds_file.Path, addr, size);
            if (raw_ret != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = $"Write RRAM NVDS failed.";
                return ret;
            }

            // Parses the dump with the flash/RRAM NVDS loader. The OTP and secure-journal commands
            // use their own loaders for the same kind of tag lookup.
            var nvds_flash_rram = NVDSFile.load_flash_rram_nvds_file(nvds_file.Path);


            // The uint ID is cast straight to NvdsTags, so any number is searched by value. A
            // missing tag gives null and a Fail result that shows the ID in hex.
            var tlv = nvds_flash_rram.FindTag((NvdsTags)tag, false);
            if(tlv == null)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = $"NVDS has no tag 0x{tag:X2}";
                return ret;
            }

            // Copying the bytes keeps the in-place Array.Reverse below from changing the TLV held
            // by the loaded file.
            var value = (tlv.Value.Clone() as byte[]);

            // For tag 1 the printed order is reversed; for example, stored bytes 11 22 33 are
            // shown as 33 22 11.
            if(tag == 1)
            {
                Array.Reverse(value);//bda is reverse
            }
            // Tag 2 is decoded as ASCII text, and every other tag is turned into hex text and
            // upper-cased.
            string get_value = tag == 2?Encoding.ASCII.GetString(value):DataConverter.ByteArrayToHexString(value).ToUpper();
            // The value goes only to the console; the returned msg stays "no error".
            Console.WriteLine($"\nNVDS({tag:X2}): " + get_value);

            return ret;
        }
    }


    /// <summary>
    /// Pulls the device's OTP NVDS into a temporary file and prints the value of one tag.
    /// </summary>
    [CliCmdDesc("TAG", typeof(CliCmd_APT_DUT_OTPNVDS))]
    class CliCmd_APT_DUT_OTPNVDS_TAG : CliCmd_Base
    {
        public static string CMD = $"APT <DevID> DUT OTPNVDS TAG <ID>";
        uint tag = 0;
        public ushort devid = 0;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };
            if (!ushort.TryParse(param[1], out devid))
            {
                setParamRetVar.msg = "param 1 is not device id";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }


            // The ID is param[5]: APT 0, DevID 1, DUT 2, OTPNVDS 3, TAG 4, ID 5.
            if (param.Length < 6)
            {
                setParamRetVar.msg = $"{CMD}\nessential parameter <ID> missing.";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }
            if (!Belrelin.Common.DataConverter.StrToUInt32(param[5], ref tag, true))
            {
                setParamRetVar.msg = $"{CMD}\nformat of <ID> is invalid.";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }


            setParamRetVar.next_task_start_index += 1;
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = $"no error" };



            var nvds_file = EnhanceFile.GetAutoDeleteTempFileName(".nvds");


            var raw_ret = AtmMeasure.PrisaRenOtpPull(devid, nvds_file.Path);

            // PrisaRenOtpPull returns a bool, unlike the RRAM and secure journal dumps, which return
            // 1 on success.
            if (raw_ret != true)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = $"Dump OTP NVDS failed.";
                return ret;
            }

            // Uses the OTP-specific loader. Unlike the RRAM variant, the value is neither cloned
            // nor reversed for tag 1, and the hex text is not upper-cased.
            var nvds_flash_rram = NVDSFile.load_otp_nvds_file(nvds_file.Path);


            var tlv = nvds_flash_rram.FindTag((NvdsTags)tag, true);
            if (tlv == null)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = $"NVDS has no tag 0x{tag:X2}";
                return ret;
            }
            string get_value = tag == 2?Encoding.ASCII.GetString(tlv.Value): DataConverter.ByteArrayToHexString(tlv.Value);
            Console.WriteLine($"\nOTP({tag:X2}): " + get_value);

            return ret;
        }
    }

    /// <summary>
    /// Dumps the secure journal and prints the Cap field of its CUST_CFG entry.
    /// </summary>
    [CliCmdDesc("CAP", typeof(CliCmd_APT_DUT_SECJRNL))]
    class CliCmd_APT_DUT_SECJRNL_CAP : CliCmd_Base
    {
        public static string CMD = $"APT <DevID> DUT SECJRNL CAP";
        public ushort devid = 0;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };
            // Only the device id is read, and next_task_start_index stays at arg_start_index + 1
            // because CAP takes no arguments.
            if (!ushort.TryParse(param[1], out devid))
            {
                setParamRetVar.msg = $"param 1 is not device id";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = $"no error" };
            var nvds_file = EnhanceFile.GetAutoDeleteTempFileName(".nvds");
            // A buffer of capacity 20 that Atm_MpDumpSecJrnl fills with the journal address as
            // text; that address is needed to parse the dump.
            StringBuilder secJrnlAddrString = new StringBuilder(20);

            var raw_ret = AtmMeasure.Atm_MpDumpSecJrnl(devid, nvds_file.Path, secJrnlAddrString);

            if (raw_ret != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = $"Dump secure journal NVDS failed.";
                return ret;
            }
            // The address text is converted and passed to load_serjrnl_file together with the dump
            // file, so both come from the same dump call.
            var secJrnlAddr = DataConverter.StrToInt32(secJrnlAddrString.ToString());

            var nvds_serjrnl = NVDSFile.load_serjrnl_file(nvds_file.Path, secJrnlAddr);
            var tlv = nvds_serjrnl.FindTag(NvdsTags.CUST_CFG, true);

            if (tlv == null)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = $"NVDS has no tag 0x{NvdsTags.CUST_CFG:X2}";
                return ret;
            }
            // DataConverter.FromBytes reads the tag's bytes as a paris_cust_cfg structure. Cap is
            // printed in hex and decimal, so a Cap of 26 prints "0x1A(26)".
            var value = DataConverter.FromBytes<paris_cust_cfg>(tlv.Value);
            Console.WriteLine($"\nSecure journal(CAP): 0x{value.Cap:X2}" + $"({value.Cap})");

            return ret;
        }
    }


    /// <summary>
    /// Performs the same secure-journal dump as CAP, but looks up whatever tag ID is given on the
    /// command line.
    /// </summary>
    [CliCmdDesc("TAG", typeof(CliCmd_APT_DUT_SECJRNL))]
    class CliCmd_APT_DUT_SECJRNL_TAG : CliCmd_Base
    {
        public static string CMD = $"APT <DevID> DUT SECJRNL TAG <ID>";
        uint tag = 0;
        public ushort devid = 0;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {

            SetParamRetVar setParamRetVar = new SetParamRetVar { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };
            if (!ushort.TryParse(param[1], out devid))
            {
                setParamRetVar.msg = "param 1 is not device id";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            if (param.Length < 6)
            {
                setParamRetVar.msg = $"{CMD}\nessential parameter <ID> missing.";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }
            // The ID is param[5], after APT, DevID, DUT, SECJRNL and TAG at positions 0 to 4.
            if (!Belrelin.Common.DataConverter.StrToUInt32(param[5], ref tag, true))
            {
                setParamRetVar.msg = $"{CMD}\nformat of <ID> is invalid.";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            setParamRetVar.next_task_start_index += 1;
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = $"no error" };

            var nvds_file = EnhanceFile.GetAutoDeleteTempFileName(".nvds");
            StringBuilder secJrnlAddrString = new StringBuilder(20);

            var raw_ret = AtmMeasure.Atm_MpDumpSecJrnl(devid, nvds_file.Path, secJrnlAddrString);

            if (raw_ret != 1)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = $"Dump secure journal NVDS failed.";
                return ret;
            }
            var secJrnlAddr = DataConverter.StrToInt32(secJrnlAddrString.ToString());

            var nvds_serjrnl = NVDSFile.load_serjrnl_file(nvds_file.Path, secJrnlAddr);
            var tlv = nvds_serjrnl.FindTag((NvdsTags)tag, true);

            if (tlv == null)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = $"NVDS has no tag 0x{tag:X2}";
                return ret;
            }
            // Same display rule as the OTP command: tag 2 as ASCII, other tags as hex with no case
            // change.
            string get_value = tag == 2?Encoding.ASCII.GetString(tlv.Value): DataConverter.ByteArrayToHexString(tlv.Value);
            Console.WriteLine($"\nSecure journal({tag:X2}): " + get_value);

            return ret;
        }
    }


    /// <summary>
    /// Passes a slot index and a key decoded from hex to AtmMeasure.PrisaRenWritePrivateKey for the
    /// given device.
    /// </summary>
    [CliCmdDesc("PRIVATEKEY", typeof(CliCmd_APT_DUT_SECJRNL))]
    class CliCmd_APT_DUT_SECJRNL_PRIVATEKEY : CliCmd_Base
    {
        public static string CMD = $"APT <DevID> DUT SECJRNL PRIVATEKEY <SLOT_INDEX> <KEY>";
        byte slot_index = 0;
        byte[] key = null;

        public ushort devid = 0;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar { ret = CommandStatus.Success, msg = "no error", next_task_start_index = arg_start_index + 1 };
            if (!ushort.TryParse(param[1], out devid))
            {
                setParamRetVar.msg = $"param 1 is not device id";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            if(param.Length < 6)
            {
                setParamRetVar.msg = $"{CMD}\nessential parameter <SLOT_INDEX> missing.";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }
            // SLOT_INDEX is param[5] and must convert to a byte through DataConverter.StrToByte;
            // otherwise parsing stops with InvalidParameter.
            if (!DataConverter.StrToByte(param[5], ref slot_index))
            {
                setParamRetVar.msg = $"{CMD}\nformat of <SLOT_INDEX> is invalid.";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            setParamRetVar.next_task_start_index += 1;

            if (param.Length < 7)
            {
                setParamRetVar.msg = $"{CMD}\nessential parameter <KEY> missing.";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }
            // KEY is param[6], given as hex text and turned into bytes. key stays null until this
            // succeeds, and its length is left to the library call.
            if (!DataConverter.HexStringToByteArray(param[6], ref key))
            {
                setParamRetVar.msg = $"{CMD}\nformat of <KEY> is invalid.";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            // With PRIVATEKEY at position 4 the index ends at 7, past both arguments.
            setParamRetVar.next_task_start_index += 1;
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var raw_ret = AtmMeasure.PrisaRenWritePrivateKey(devid, slot_index, key);
            // The result of PrisaRenWritePrivateKey is mapped straight onto the command status, and
            // the library message is passed on unchanged.
            return new ReturnVar<CommandStatus>() { ret = raw_ret.ret?CommandStatus.Success: CommandStatus.Fail, msg = raw_ret.msg };
        }
    }



    /// <summary>
    /// Collects byte indexes from the command line and passes them to AtmMeasure.Atm_MpSetOtpAtm33
    /// for the given device.
    /// </summary>
    [CliCmdDesc("OTP_SET", typeof(CliCmd_APT_DUT))]
    class CliCmd_APT_DUT_OTP_SET : CliCmd_Base
    {
        public ushort devid = 0;
        /// <summary>
        /// Filled by SetParameter in command-line order. Duplicates are kept, and a failed parse
        /// leaves the values read before it in the list.
        /// </summary>
        public List<byte> indexes = new List<byte>();
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };
            if (!ushort.TryParse(param[1], out devid))
            {
                setParamRetVar.msg = $"arg#1 is not device id";
                setParamRetVar.ret = CommandStatus.InvalidParameter;
                return setParamRetVar;
            }

            // Consumes every token after the keyword, so nothing can follow OTP_SET and
            // next_task_start_index ends at param.Length. For example, "APT 2 DUT OTP_SET 3 7"
            // with OTP_SET at 3 collects [3, 7] and ends at 6.
            for (; setParamRetVar.next_task_start_index<param.Length; ++setParamRetVar.next_task_start_index)
            {
                byte index;
                // byte.TryParse accepts decimal values from 0 to 255. Input such as "256", "-1" or
                // "0x10" stops parsing with InvalidParameter and a message naming the position and
                // the text.
                if (!byte.TryParse(param[setParamRetVar.next_task_start_index], out index))
                {
                    setParamRetVar.msg = $"The arg#{setParamRetVar.next_task_start_index} "+"\"" + param[setParamRetVar.next_task_start_index]+"\" is not a valid value, please check again.";
                    setParamRetVar.ret = CommandStatus.InvalidParameter;
                    return setParamRetVar;
                }
                indexes.Add(index);
            }

            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            // The count is cast to byte, so it is exact up to 255 indexes. With no indexes, an
            // empty array and a count of 0 are passed.
            var atm_ret = AtmMeasure.Atm_MpSetOtpAtm33(devid, true, true, false, indexes.ToArray(), (byte)indexes.Count);
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }

    /// <summary>
    /// The GYRO keyword consumes only itself, and its Run has no effect beyond returning Success.
    /// </summary>
    [CliCmdDesc("GYRO", typeof(CliCmd_APT_DUT))]
    class CliCmd_APT_DUT_GYRO : CliCmd_Base
    {
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            return new SetParamRetVar() { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }

    }

    /// <summary>
    /// The DUMP level between RRAM and NVDS in "APT &lt;DevID&gt; DUT RRAM DUMP NVDS ..."; it
    /// consumes only its keyword and does nothing in Run.
    /// </summary>
    [CliCmdDesc("DUMP",typeof(CliCmd_APT_DUT_RRAM))]
    class CliCmd_APT_DUT_RRAM_DUMP : CliCmd_Base
    {
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            return new SetParamRetVar() { msg = "success", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }

    }
    
}
