/*
 * Programs a device from an atm file, optionally with a separate NVDS binary and a user-data XML
 * that either replaces or merges with the atm's own user data. enhance_param runs first: it
 * requires the atm path, resolves every file parameter against the script folder, checks that each
 * file exists, rejects setting both user-data XMLs, and reads the atm header. run then picks the
 * NVDS source and the user-data source by fixed precedence and makes a single
 * AtmMeasure.MpProgramAtm call for the device in devid. Warnings for parameters that will be
 * ignored go to the console, not into the result.
 */
using Belrelin.Common;
using Belrelin.MPTool;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MPApi;
using static Belrelin.MPTool.AtmMeasure;

namespace RennoDor.Source.CliTask
{
    [CliScriptDesc("program", "Program fw(atm file), nvds, or user data xml")]
    public class CliScript_Program : CliScriptTaskBase
    {
        [CliScriptParamDesc("atm", "The path of the *.atm file.")]
        public String atm_file_path = "";
        [CliScriptParamDesc("nvds", "The path of the nvds of the *.bin file.")]
        public String independent_nvds_file = "";
        [CliScriptParamDesc("nvds_start", "The address of the nvds. If the atm file has NVDS address, this parameter will be ignored.", typeof(UIntConverter))]
        public UInt32 nvds_start = 0;
        [CliScriptParamDesc("nvds_size", "The size of the nvds. If the atm file has NVDS size, this parameter will be ignored.", typeof(UIntConverter))]
        public UInt32 nvds_size = 0;
        [CliScriptParamDesc("replaced_user_data", "The path of the independent user data of the *.xml file.")]
        public String independent_user_data_xml = "";
        [CliScriptParamDesc("merged_user_data", "The path of the user data of the *.xml file, it will merge the user data in the atm file.")]
        public String merged_user_data_xml = "";
        [CliScriptParamDesc("skip_atm_nvds", "Select this flag or set ture, NVDS in the burned ATM will be ignored, if the parameter \"nvds\" is set, this parameter will be ignored.", typeof(BoolConverter))]
        public bool skip_atm_nvds = false;
        [CliScriptParamDesc("skip_atm_user_data", "Select this flag or set ture, User Data in the burned ATM will be ignored, if the parameter \"user_data\" is set, this parameter will be ignored.", typeof(BoolConverter))]
        public bool skip_atm_user_data = false;
        [CliScriptParamDesc("disable_fast_download", "Select this flag or set ture, disable fast download.", typeof(BoolConverter))]
        public bool disable_fast_download = false;

        /// <summary>
        /// Header read from the atm in enhance_param; only its nvds_start and nvds_size are
        /// consulted, and only for warnings.
        /// </summary>
        private AtmMeasure.AtmFile atm_file = null;

        public override ReturnVar<CommandStatus> enhance_param(Dictionary<string, string> param)
        {
            if (this.atm_file_path == "")
            {
                return new ReturnVar<CommandStatus>() { ret = CommandStatus.InvalidScriptParameter, msg = "The script \"program\" need set parameter \"atm\"." };
            }
            // Needs SetScriptPath to have been called, since script_folder comes from it. With
            // script_folder "C:\s", a value of "fw\a.atm" becomes "C:\s\fw\a.atm", while an
            // absolute path is kept unchanged by Path.Combine.
            this.atm_file_path = Path.Combine(script_folder, atm_file_path);
            if (!File.Exists(this.atm_file_path))
            {
                return new ReturnVar<CommandStatus>() { ret = CommandStatus.FileNotFound, msg = $"Atm path \"{this.atm_file_path}\" is not exist." };
            }
            atm_file = AtmMeasure.GetAtmFileInfor(this.atm_file_path);
            // These checks only print a message. A parameter is reported as ignored only when both
            // the atm value and the parameter are non-zero; if the atm value is 0, nothing is
            // printed.
            if (atm_file.nvds_start != 0 && nvds_start != 0)
            {
                Console.WriteLine("Atm file has \"nvds_start\", the parameter \"nvds_start\" will be ignored.");
            }
            if (atm_file.nvds_size != 0 && nvds_size != 0)
            {
                Console.WriteLine("Atm file has \"nvds_size\", the parameter \"nvds_size\" will be ignored.");
            }

            // The replacing and merging user-data XMLs are mutually exclusive. This is checked
            // before either file's existence, so setting both fails even when neither file exists.
            if (this.independent_user_data_xml != "" && this.merged_user_data_xml != "")
            {
                return new ReturnVar<CommandStatus>() { ret = CommandStatus.InvalidScriptParameter, msg = $"Parameter \"independent_user_data_xml\" and \"replaced_user_data\" cannot be set at one time" };
            }

            if (this.independent_nvds_file != "" && this.skip_atm_nvds)
            {
                Console.WriteLine($"The param \"nvds\" is set, skip_atm_nvds will be ignored.");
            }
            if (this.independent_user_data_xml != "" && this.skip_atm_user_data)
            {
                Console.WriteLine($"The param \"user_data\" is set, skip_atm_user_data will be ignored.");
            }


            // Each optional file is resolved like the atm path and must exist; the first missing
            // one ends validation with FileNotFound.
            if (this.independent_nvds_file != "")
            {
                this.independent_nvds_file = Path.Combine(script_folder, independent_nvds_file);
                if (!File.Exists(this.independent_nvds_file))
                {
                    return new ReturnVar<CommandStatus>() { ret = CommandStatus.FileNotFound, msg = $"NVDS file \"{this.independent_nvds_file}\" is not exist." };
                }
            }

            if (this.independent_user_data_xml != "")
            {
                this.independent_user_data_xml = Path.Combine(script_folder, this.independent_user_data_xml);
                if (!File.Exists(this.independent_user_data_xml))
                {
                    return new ReturnVar<CommandStatus>() { ret = CommandStatus.FileNotFound, msg = $"User data file \"{this.independent_user_data_xml}\" is not exist." };
                }
            }
            if (this.merged_user_data_xml != "")
            {
                this.merged_user_data_xml = Path.Combine(script_folder, this.merged_user_data_xml);
                if (!File.Exists(this.merged_user_data_xml))
                {
                    return new ReturnVar<CommandStatus>() { ret = CommandStatus.FileNotFound, msg = $"User data file \"{this.merged_user_data_xml}\" is not exist." };
                }
            }



            return CliScript_Program.DeafultSuccess;
        }
        public override ReturnVar<CommandStatus> run()
        {
            // An empty path means no NVDS file is handed to the programming call.
            AdvanceFilePath nvdsFilePath = new AdvanceFilePath("");
            // NVDS precedence: the explicit nvds file wins and makes skip_atm_nvds irrelevant;
            // otherwise the NVDS is decoded from the atm unless skip_atm_nvds is set.
            if (this.independent_nvds_file != "")
            {
                nvdsFilePath = new AdvanceFilePath(this.independent_nvds_file);
            }
            else if (!this.skip_atm_nvds && this.atm_file_path != "")
            {
                nvdsFilePath = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
                // A decode result other than 1 resets the path to empty, so the temporary file is
                // not passed on.
                if (AtmMeasure.Atm_DecodeFlashNvdsFileFromAtm(this.atm_file_path, nvdsFilePath.Path) != 1)
                {
                    nvdsFilePath = new AdvanceFilePath("");
                }
            }
             
            // User data precedence: replaced_user_data, then merged_user_data, then the atm's own
            // user data unless skip_atm_user_data is set. For example, with only
            // skip_atm_user_data true, the source stays eFromNoUserBin and userBinFile stays
            // empty.
            AtmMeasure.UserBinFileFrom from = AtmMeasure.UserBinFileFrom.eFromNoUserBin;
            String userBinFile = "";
            if (this.independent_user_data_xml != "")
            {
                from = AtmMeasure.UserBinFileFrom.eFromUserProfile;
                userBinFile = this.independent_user_data_xml;
            }
            else if (this.merged_user_data_xml != "")
            {
                from = AtmMeasure.UserBinFileFrom.eFromBurnAtmAndUserProfile;
                userBinFile = this.merged_user_data_xml;
            }
            else if (!this.skip_atm_user_data)
            {
                from = AtmMeasure.UserBinFileFrom.eFromBurnAtm;
            }

            // The PEM file differs from NO_SECURE_DEBUG_FILE only when the global secure-debug
            // setting asks for it after programming.
            String pemfile = NO_SECURE_DEBUG_FILE;
            if ( CliGlobalValue.Inst.secure_debug.is_using_secure_debug_after_programmed)
            {
                pemfile = CliGlobalValue.Inst.secure_debug.runtime_programmed_pemfile;
                MPLoggerService.LOG(devid).Info("Using secure debug PEM after programmed: {0}", CliGlobalValue.Inst.secure_debug.runtime_programmed_pemfile);
            }

            // Fast download is on unless disable_fast_download is set. A true result from
            // MpProgramAtm is returned as Fail, and false leads to DeafultSuccess.
            if (AtmMeasure.MpProgramAtm(this.devid, this.atm_file_path, userBinFile, from, true, true, nvdsFilePath.Path, false, !this.disable_fast_download, pemfile))
            {
                return new ReturnVar<CommandStatus>() { ret = CommandStatus.Fail, msg = "Program failed." };
            }

             return CliScript_Program.DeafultSuccess;
        }
    }
}
