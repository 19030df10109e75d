/*
 * Merges the tags of a configured secure journal file into the device's secure journal.
 * set_parameter records the device id and loads the configured file into extend_sec_jrnl, so it
 * must run before run. run pulls the device's journal into an auto-deleting temp file and
 * overwrites its tags with each valid configured tag. It writes the journal back only when at
 * least one tag changed. result_for_csv reports a single pass or fail.
 */
using Belrelin.Common;
using System;
using System.Linq;
using System.Text;

namespace Belrelin.MPTool
{
    public class TaskBurnSecJrnlFile : ForMPItemCollectionTask
    {
        private ushort device_id;
        public override void init_runtime_runners()
        {
            return;
        }
        public override bool limited_chip_version(ROM_VERSION rom_version)
        {
            return true;
        }
        public override ReturnVar<bool> set_parameter(object setting)
        {
            // A setting of another type makes the cast null, and the next line then throws.
            SettingObjectForParallelTask temp_setting = setting as SettingObjectForParallelTask;
            device_id = temp_setting.device.device_id;

            DDebug(String.Format("device_id= {0}", device_id));

            String result = temp_setting.tester.burn_sec_jrnl_file.sec_jrnl_bin;
            // A missing file fails the task here, leaving extend_sec_jrnl unloaded.
            if (!System.IO.File.Exists(result))
            {
                return new ReturnVar<bool>()
                {
                    ret = false,
                    msg = "The secure journal file(" + result + ") is not exist.",
                };
            }
            extend_sec_jrnl = NVDSFile.load_serjrnl_file(result);

            return FunctionSuccess;
        }

        public override ReturnVar<bool> run()
        {
            UniqueTempFilePath full_file_path_tem = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
            DTrace(String.Format("Get tmep file path: {0}, call pull secure ", full_file_path_tem) + 
                    "journal");
            // The dump call puts the valid data length into this buffer as text, which
            // Convert.ToInt32 parses below; non-numeric text throws.
            StringBuilder valid_size_buffer = new StringBuilder(20);
            bool ret = AtmMeasure.Atm_MpDumpSecJrnl(device_id, full_file_path_tem.Path,
                    valid_size_buffer) == 1;
            if (!ret)
            {
                return new ReturnVar<bool>() { ret = false, msg = "Pull secure journal from chip fail!" };
            }
            NVDSFile sec_jrnl_file = NVDSFile.load_serjrnl_file(full_file_path_tem.Path,
                    Convert.ToInt32(valid_size_buffer.ToString()));
            // A null tag list after loading is treated as an invalid journal, so nothing is merged
            // or written.
            if (sec_jrnl_file.Tags == null)
            {
                return new ReturnVar<bool>()
                {
                    ret = false,
                    msg = "The context of Secure Journal area is not valid",
                };
            }

            // Modify tags
            bool need_update = false;
            DTrace("Start merge not cap nvm from nvm object");
            foreach (TLV tlv in extend_sec_jrnl.Tags)
            {
                // Tags that fail IS_TAG_OK are skipped, and an update is needed only when
                // OverwriteTag reports a change.
                if (tlv.IS_TAG_OK())
                {
                    if (sec_jrnl_file.OverwriteTag(tlv))
                    {
                        DTrace(String.Format("Add(Modify) tag: {0}", tlv));
                        need_update = true;
                    }
                }
            }

            // When every configured tag already matched, the device is left untouched and the task
            // passes.
            if (!need_update)
            {
                DInfo($"No secure journal need to update.");
                return FunctionSuccess;
            }

            UniqueTempFilePath full_file_path_extended = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
            sec_jrnl_file.ToTmpFile(full_file_path_extended.Path, 0);

            ret = AtmMeasure.Atm_MpPushSecJrnl(device_id, full_file_path_extended.Path, false) == 1;
            if (!ret)
            {
                return new ReturnVar<bool>() { ret = false, msg = "Programming secure journal fail." };
            }
            return FunctionSuccess;
        }

        public override CsvResultReturnVar result_for_csv(
            string[] needed_log_topics, ReturnVar<bool> ret_set_param, ReturnVar<bool> ret_run)
        {
            CsvResultReturnVar retval = new CsvResultReturnVar(FunctionSuccess);
            if (!ret_set_param.ret || !ret_run.ret)
            {
                // Fails if either phase failed; only the first requested topic is filled.
                retval.CsvResult[needed_log_topics[0]] = "fail";
            }
            else
            {
                retval.CsvResult[needed_log_topics[0]] = "pass";
            }

            return retval;
        }

        private NVDSFile extend_sec_jrnl = null;
    }
}
