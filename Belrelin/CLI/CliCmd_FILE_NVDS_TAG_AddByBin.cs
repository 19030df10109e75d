/*
 * Replaces or adds one tag in an NVDS file using the raw bytes of a binary file, then saves the
 * result to a new file. SetParameter gets the source path from the FILE NVDS command two levels
 * up. It then reads the tag, the value file and the output path in that order, and checks that
 * both input files exist. Run loads the source, builds the tag from the file bytes and writes the
 * whole collection to the output path.
 */
using Belrelin.Common;
using Belrelin.Lib;
using System.IO;

namespace Belrelin.CLI
{
    //<Command name="NVDS [ &lt;file&gt; ] TAG ADD_BY_BIN &lt;tag_ID&gt; &lt;bin file&gt; &lt;new file&gt;" description="Overwrite the tag in the file with exsited bin file data">
    //</Command>

    [CliCmdDesc("ADD_BY_BIN", typeof(CliCmd_FILE_NVDS_TAG))]
    class CliCmd_FILE_NVDS_TAG_AddByBin : CliCmd_Base
    {
        public static string CMD = "FILE NVDS <file> TAG ADD_BY_BIN <tag> <bin file> <new file>";

        byte tag;
        string ori_file_path, value_bin_file_path, new_file_path;


        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            var result = new SetParamRetVar() { msg = "", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };

            // The chain is ADD_BY_BIN, then TAG, then NVDS, so parent.parent holds the path given
            // after NVDS.
            var nvds_parent = parent.parent as CliCmd_FILE_NVDS;
            ori_file_path = nvds_parent.file_path;
            if (!File.Exists(ori_file_path))
            {
                result.msg = "The origin file \"" + ori_file_path + "\" is not exist!";
                result.ret = CommandStatus.FileNotFound;
                return result;
            }

            //read tag
            string tag_str = param[result.next_task_start_index++];
            try
            {
                // The tag is read as bare hex, so "1F" gives 0x1F. A "0x" prefix or a value above
                // FF throws and is reported as an invalid tag.
                tag = byte.Parse(tag_str, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                result.msg = "Invalid tag \"" + tag_str + "\"";
                result.ret = CommandStatus.InvalidParameter;
                return result;
            }

            //value bin file
            value_bin_file_path = param[result.next_task_start_index++];
            if (!File.Exists(value_bin_file_path))
            {
                result.msg = "The value file \"" + value_bin_file_path + "\" is not exist!";
                result.ret = CommandStatus.FileNotFound;
                return result;
            }

            //new file
            new_file_path = param[result.next_task_start_index++];

            return result;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var result = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };

            var flash_rram = NVDSFile.load_flash_rram_nvds_file(ori_file_path);
            var value = File.ReadAllBytes(value_bin_file_path);
            // The tag is always written with NOT_LOCKED_ERASED, whatever state an existing tag
            // had.
            flash_rram.OverwriteTag(new TLV((NvdsTags)tag, TLV.NOT_LOCKED_ERASED, value));
            // The result goes to new_file_path; the source path is only read.
            flash_rram.ToTmpFile(new_file_path, 0);

            return result;
        }
    }
}
