/*
 * Runs the "program" script command, which writes an atm firmware image to a device, with NVDS and
 * user data from the atm or from separate files. enhance_param joins each file path onto the
 * script folder and checks that the file exists. It also reads the atm header into atm_file and
 * rejects conflicting options. run then picks the NVDS source and the user-data mode and calls
 * MpProgramAtm with devid. enhance_param must run before run, because run passes on the full paths
 * that enhance_param writes back into the fields.
 */
using System;
using System.IO;

namespace Belrelin.CLI
{
    

    [CliScriptDescAttribute("program", "Program fw(atm file), nvds, or user data xml")]
    public class CliScript_Program : CliScriptTaskBase
    {
        [CliScriptParamDesc("atm", "The path of the *.atm file.")]
        public string atm_file_path = "";

        [CliScriptParamDesc("nvds", "The path of the nvds of the *.bin file.")]
        public string independent_nvds_file = "";

        [CliScriptParamDesc("nvds_start", "The address of the nvds. If the atm file has NVDS address, this parameter will be ignored.", typeof(UIntConverter))]
        public UInt32 nvds_start = 0;

        [CliScriptParamDesc("nvds_size", "The size of the nvds. If the atm file has NVDS size, this parameter will be ignored.", typeof(UIntConverter))]
        public UInt32 nvds_size = 0;

        [CliScriptParamDesc("replaced_user_data", "The path of the independent user data of the *.xml file.")]
        public string independent_user_data_xml = "";

        [CliScriptParamDesc("merged_user_data", "The path of the user data of the *.xml file, it will merge the user data in the atm file.")]
        public string merged_user_data_xml = "";

        [CliScriptParamDesc("skip_atm_nvds", "Select this flag or set ture, NVDS in the burned ATM will be ignored, if the parameter \"nvds\" is set, this parameter will be ignored.", typeof(BoolConverter))]
        public bool skip_atm_nvds = false;

        [CliScriptParamDesc("skip_atm_user_data", "Select this flag or set ture, User Data in the burned ATM will be ignored, if the parameter \"user_data\" is set, this parameter will be ignored.", typeof(BoolConverter))]
        public bool skip_atm_user_data = false;

        [CliScriptParamDesc("disable_fast_download", "Select this flag or set ture, disable fast download.", typeof(BoolConverter))]
        public bool disable_fast_download = false;
        Lib.AtmFile atm_file = null;

        /// <summary>
        /// Returns the first failure it meets, so later checks do not run once one fails.
        /// Path.Combine returns the second argument unchanged when it is rooted, so absolute paths
        /// in the script are kept as given.
        /// </summary>
        public override ReturnVar<CommandStatus> enhance_param(System.Collections.Generic.Dictionary<string, string> param)
        {
            //检查参数数量
            if (atm_file_path == "")
            {
                // atm is the only required parameter, and an empty value is treated as not given.
                return new ReturnVar<CommandStatus>() { ret = CommandStatus.InvalidScriptParameter, msg = "The script \"program\" need set parameter \"atm\"." };
            }
            //拼接脚本地址
            atm_file_path = Path.Combine(script_folder, atm_file_path);
            //检查文件是否合法
            if (!File.Exists(atm_file_path))
            {
                // The existence check runs after the join, so the message shows the full path that
                // was tried.
                return new ReturnVar<CommandStatus>() { ret = CommandStatus.FileNotFound, msg = $"Atm path \"{atm_file_path}\" is not exist." };
            }
            //检查atm文件是否有nvds
            atm_file = DI.DIMgr.get<Lib.CLib>().GetAtmFileInfor(atm_file_path);
            //忽略掉参数里的nvds
            if (atm_file.nvds_start != 0)
            {
                // When the atm header has its own nonzero NVDS start, a nonzero parameter only
                // prints a warning and is not an error.
                if (nvds_start != 0)
                {
                    Console.WriteLine($"Atm file has \"nvds_start\", the parameter \"nvds_start\" will be ignored.");
                }
            }
            if (atm_file.nvds_size != 0)
            {
                if (nvds_size != 0)
                {
                    Console.WriteLine($"Atm file has \"nvds_size\", the parameter \"nvds_size\" will be ignored.");
                }
            }
            //检查参数
            if (independent_user_data_xml != "" && merged_user_data_xml != "")
            {
                // These two are mutually exclusive, because run can take user data from only one
                // XML file.
                return new ReturnVar<CommandStatus>() { ret = CommandStatus.InvalidScriptParameter, msg = $"Parameter \"replaced_user_data\" and \"merged_user_data\" cannot be set at one time" };
            }
            if (independent_nvds_file != "" && skip_atm_nvds)
            {
                // In run an explicit nvds file is checked before skip_atm_nvds, so the flag has no
                // effect here and is only reported.
                Console.WriteLine($"The param \"nvds\" is set, skip_atm_nvds will be ignored.");
            }
            if (independent_user_data_xml != "" && skip_atm_user_data)
            {
                // Likewise, replaced_user_data wins in run before skip_atm_user_data is read.
                Console.WriteLine($"The param \"user_data\" is set, skip_atm_user_data will be ignored.");
            }

            //拼接脚本地址
            if (independent_nvds_file != "")
            {
                // Each optional path is joined and checked only when set; an empty string means
                // the parameter was not given.
                independent_nvds_file = Path.Combine(script_folder, independent_nvds_file);
                if (!File.Exists(independent_nvds_file))
                {
                    return new ReturnVar<CommandStatus>() { ret = CommandStatus.FileNotFound, msg = $"NVDS file \"{independent_nvds_file}\" is not exist." };
                }
            }
            if (independent_user_data_xml != "")
            {
                independent_user_data_xml = Path.Combine(script_folder, independent_user_data_xml);
                if (!File.Exists(independent_user_data_xml))
                {
                    return new ReturnVar<CommandStatus>() { ret = CommandStatus.FileNotFound, msg = $"User data file \"{independent_user_data_xml}\" is not exist." };
                }
            }
            if (merged_user_data_xml != "")
            {
                merged_user_data_xml = Path.Combine(script_folder, merged_user_data_xml);
                if (!File.Exists(merged_user_data_xml))
                {
                    return new ReturnVar<CommandStatus>() { ret = CommandStatus.FileNotFound, msg = $"User data file \"{merged_user_data_xml}\" is not exist." };
                }
            }

            return DeafultSuccess;
        }

        /// <summary>
        /// Chooses inputs by priority and then makes one programming call. Any false result from
        /// that call becomes a generic Fail.
        /// </summary>
        public override ReturnVar<CommandStatus> run()
        {
            // Here an empty path is the value for "no NVDS file"; later branches may replace it.
            var nvds_file = new Common.AdvanceFilePath("");
            //如果参数指定了nvds文件
            if (independent_nvds_file != "")
            {
                // NVDS priority is: the explicit nvds file first, then NVDS decoded from the atm,
                // and otherwise the empty path.
                nvds_file = new Common.AdvanceFilePath(independent_nvds_file);
            }
            //如果没有跳过NVDS
            else if (!skip_atm_nvds && atm_file_path != "")
            {
                // The NVDS is decoded from the atm into a temporary file. Any return other than 1
                // counts as a failed decode, and run falls back to the empty path instead of
                // failing.
                nvds_file = Common.EnhanceFile.GetAutoDeleteTempFileName(".tmp");
                if (Lib.AtmMeasure.Atm_DecodeFlashNvdsFileFromAtm(atm_file_path, nvds_file.Path) != 1)
                {
                    nvds_file = new Common.AdvanceFilePath("");
                }
            }

            // User data defaults to SkipUserData and is chosen in order: replaced XML, then merged
            // XML, then the atm's own data. For example, with merged_user_data set and
            // skip_atm_user_data true, MergeUserBinAndAtmFile is still chosen, because the skip
            // flag is read only in the last branch.
            Lib.UserBinFileFrom user_data_from = Lib.UserBinFileFrom.SkipUserData;
            string user_data_xml = "";
            if (independent_user_data_xml != "")
            {
                user_data_from = Lib.UserBinFileFrom.UserBinSettingFile;
                user_data_xml = independent_user_data_xml;
            }
            else if (merged_user_data_xml != "")
            {
                user_data_from = Lib.UserBinFileFrom.MergeUserBinAndAtmFile;
                user_data_xml = merged_user_data_xml;
            }
            else if (!skip_atm_user_data)
            {
                user_data_from = Lib.UserBinFileFrom.Atm;
            }

            // The secure debug PEM comes from global CLI settings and is used only when
            // is_using_secure_debug_after_programmed is set; otherwise the NO_SECURE_DEBUG_FILE
            // value is passed.
            string secure_pem_path = Lib.GlobalValue.NO_SECURE_DEBUG_FILE;
            if(Belrelin.XML.CliGlobalValue.Inst.secure_debug.is_using_secure_debug_after_programmed)
            {
                secure_pem_path = Belrelin.XML.CliGlobalValue.Inst.secure_debug.runtime_programmed_pemfile;
                Common.MPLoggerService.LOG(devid).Info("Using secure debug PEM after programmed: {0}", Belrelin.XML.CliGlobalValue.Inst.secure_debug.runtime_programmed_pemfile);
            }

            // Fast download is on unless disable_fast_download is set; the image is always
            // verified after programming, as by the FLASH commands.
            if (!DI.DIMgr.get<Lib.CLib>().MpProgramAtm(devid, atm_file_path, user_data_xml, user_data_from, true, true, nvds_file.Path, false, !disable_fast_download,
                secure_pem_path, is_verify_after_programming: true, is_need_check_vbat_level: false))
            {
                // The call reports only success or failure, so no detail beyond "Program failed."
                // is returned.
                return new ReturnVar<CommandStatus>() { ret = CommandStatus.Fail, msg = "Program failed." };
            }
            return DeafultSuccess;

        }

    }
}
