/*
 * Runs up to two configured external command-line hooks for one device and merges what they write
 * back into the SharedContext that other tasks for the device share. Call order:
 * set_shared_context and init_runtime_runners fill the fields that run needs, and set_parameter
 * captures the device attributes and hook commands before run. run calls the device data set hook
 * and then the custom bin hook, stopping at the first failure. Each hook gets a temp XML of the
 * device attributes and an output path. Its output XML is then parsed into pending NVDS tags, a BD
 * address or flash/RRAM actions, and the index it returns is stored for
 * TaskPostUseCustomDataHooks.
 */
using System;
using System.IO;
using Belrelin.Common;
using Belrelin.DI;
using static Belrelin.DI.SysFunc;
using Belrelin.XML;
using Belrelin.Lib;
using static Belrelin.GUI.TaskGenerateCustomDataHooks;

namespace Belrelin.GUI
{
    /// <summary>
    /// Binds the task to the GetExternalNvds item under BeforeExternalNvdsStage. The nested
    /// LogTopicProvider supplies the log topic list, and the nested TaskEnableChecker decides
    /// whether the item is offered.
    /// </summary>
    [MpGuiTaskAttribute(GuiTestItemName.GetExternalNvds, ItemTopic.BeforeExternalNvdsStage, typeof(LogTopicProvider))]
    [TaskEnableChecker(typeof(TaskEnableChecker))]
    public class TaskGenerateCustomDataHooks : ForMPItemCollectionTask
    {
        /// <summary>
        /// Stored by reference in set_shared_context. This task writes the hook indexes, the BD
        /// address, the pending NVDS file, the permanent TLV list and the pending bin list into it.
        /// </summary>
        protected SharedContext shared_context;
        /// <summary>
        /// Null until init_runtime_runners runs; both hook methods call it to launch the external
        /// commands.
        /// </summary>
        private WinCommandRunner win_cmd;
        /// <summary>
        /// Delegate from the DI container, used to check that hook outputs and bin files exist
        /// before they are read.
        /// </summary>
        private File__Exists file_exist_func;
        private XmlSer xml_ser;

        /// <summary>
        /// Copied into xml_attr.board_id so the hook receives it.
        /// </summary>
        private UInt16 device_id;
        /// <summary>
        /// Rebuilt on every set_parameter call and serialized as the hook input XML by both hook
        /// methods.
        /// </summary>
        private ExtProcAttr xml_attr;

        private string device_data_set_cmd;
        /// <summary>
        /// Set from the per-task FlashNvdsTags.IsNeedGetExternalNvds flag; when false, run skips
        /// run_get_device_data_set.
        /// </summary>
        private bool is_enable_device_data_set_hook = false;

        private string custom_bin_cmd;
        /// <summary>
        /// True exactly when custom_bin_cmd is not the empty string, so clearing the command in the
        /// settings disables the custom bin step.
        /// </summary>
        private bool is_enable_custom_bin_hook = false;

        public override void set_shared_context(SharedContext shared_context)
        {

            this.shared_context = shared_context;
        }

        /// <summary>
        /// Must run before run: the command runner is created with this task's device_logger, and
        /// the existence check and serializer come from DIMgr.
        /// </summary>
        public override void init_runtime_runners()
        {
            win_cmd = ClassProxyMgr.create<WinCommandRunner>(device_logger);
            file_exist_func = DIMgr.get<File__Exists>();
            xml_ser = DIMgr.get<XmlSer>();
        }

        /// <summary>
        /// Returns true for every ROM version, so this task is never restricted by chip version.
        /// </summary>
        public override bool limited_chip_version(ROM_VERSION rom_version)
        {
            return true;
        }

        /// <summary>
        /// Codes 1–7 come from the device data set hook, 8–11 from the custom bin hook, and 12–13
        /// from bin actions whose file is missing. SUCCESS (0) is the value generate_csv_report
        /// compares against.
        /// </summary>
        [ErrorCodeForTestItemAttribute(GuiTestItemName.GetExternalNvds)]
        public enum ErrorCode
        {
            SUCCESS = 0,
            CALL_DEV_DATA_SET_HOOK_FAIL = 1,
            NOT_GENERATE_DEV_DATA_SET_XML = 2,
            DESER_DEV_DATA_SET_XML_FAIL = 3,
            DEV_DATA_SET_XML_NO_DEVICE_TAG = 4,
            DEV_DATA_SET_XML_NO_NVDS_TAG = 5,
            ADD_PERMANENT_DEV_DATA_SET_FAIL = 6,
            ADD_VOLATILE_DEV_DATA_SET_FAIL = 7,

            CALL_CUSTOM_BIN_HOOK_FAIL = 8,
            NOT_GENERATE_CUSTOM_BIN_XML = 9,
            DESER_CUSTOM_BIN_XML_FAIL = 10,
            CUSTOM_BIN_XML_NO_ACTION = 11,

            RRAM_BIN_PATH_NOT_EXIST = 12,
            FLASH_BIN_PATH_NOT_EXIST = 13,
        }

        public class TaskEnableChecker : ITaskEnableChecker
        {
            /// <summary>
            /// Reads the global MPSetting rather than a per-task setting. The item is enabled if
            /// the external NVDS flag is set or the custom bin generate command is non-empty, so
            /// either hook alone is enough.
            /// </summary>
            public bool is_enabled()
            {
                if (MPSetting.Inst.storage.FlashNvdsTags.IsNeedGetExternalNvds)
                {
                    return true;
                }
                else if (MPSetting.Inst.storage.bin_gen_hook.GenerateCmd != "")
                {
                    return true;
                }
                return false;
            }
        }

        public class LogTopicProvider : ILogTopicProvider
        {
            /// <summary>
            /// Returns one topic, and generate_csv_report writes only to needed_log_topics[0].
            /// </summary>
            public string[] get_log_topics()
            {
                return new string[] {
                    AttributeUtils.GetDescription(ItemTopic.BeforeExternalNvdsStage)
                };
            }
        }

        /// <summary>
        /// setting is expected to be a SettingObjectForParallelTask. For any other type the as-cast
        /// yields null and the next line dereferences it.
        /// </summary>
        public override ErrorContext set_parameter(object setting)
        {
            SettingObjectForParallelTask setting_per_task = setting as SettingObjectForParallelTask;
            device_id = setting_per_task.runtime.device.device_id;

            xml_attr = new ExtProcAttr();
            // The timestamp uses only digits and underscores, in the order
            // year_month_day_hour_minute_second.
            xml_attr.current_task_start_time = DateTime.Now.ToString("yyyy_MM_dd_hh_mm_ss");
            xml_attr.sn = setting_per_task.runtime.device.sn;
            xml_attr.barcode_text = setting_per_task.runtime.device.barcode_text;
            xml_attr.atm_file_path = MPSetting.Inst.storage.programming.FlashFwPath;
            xml_attr.board_id = device_id;

            DDebug("xml_attr.current_task_start_time= " + xml_attr.current_task_start_time);
            DDebug("xml_attr.sn= " + xml_attr.sn);
            DDebug("xml_attr.barcode_text= " + xml_attr.barcode_text);
            DDebug("xml_attr.atm_file_path= " + xml_attr.atm_file_path);
            DDebug("xml_attr.board_id= " + xml_attr.board_id);

            // The device data hook is enabled by a flag and uses GetCmd, while the custom bin hook
            // is enabled only by its command being non-empty.
            is_enable_device_data_set_hook = setting_per_task.storage.FlashNvdsTags.IsNeedGetExternalNvds;
            device_data_set_cmd = setting_per_task.storage.FlashNvdsTags.GetCmd;
            custom_bin_cmd = setting_per_task.storage.bin_gen_hook.GenerateCmd;
            is_enable_custom_bin_hook = (custom_bin_cmd != "");
            // Read later by run_get_device_data_set to decide whether a volatile entry whose tag
            // is not a hex byte is accepted.
            use_zephyr_process = setting_per_task.runtime.use_zephyr_process;
            // Always passes; no setting is validated here, so bad commands only surface during
            // run.
            return PASS();
        }

        /// <summary>
        /// Inheritance
        /// </summary>
        /// <returns>error context t</returns>
        public override ErrorContext run()
        {
            DTrace("Start");
            // The device data set step comes first, so its failure means the custom bin hook is
            // never called. If neither hook is enabled, run passes without doing anything.
            if (is_enable_device_data_set_hook)
            {
                ErrorContext ret = run_get_device_data_set();
                if (ret.is_fail)
                {
                    return ret;
                }

            }

            if (is_enable_custom_bin_hook)
            {
                ErrorContext ret = run_get_custom_bin();
                if (ret.is_fail)
                {
                    return ret;
                }
            }

            return PASS();
        }

        /// <summary>
        /// Writes "fail" if either set_parameter or run returned a non-zero error code, and "pass"
        /// otherwise. The report is returned with PASS_WITH_REPORT in both cases, so the result is
        /// carried only in the column. needed_log_topics must have at least one element.
        /// </summary>
        public override CsvReport generate_csv_report(string[] needed_log_topics, ErrorContext ret_set_param, ErrorContext ret_run)
        {
            CsvReportContext cxt = new CsvReportContext();

            if (ret_set_param.error_code != (int)ErrorCode.SUCCESS || ret_run.error_code != (int)ErrorCode.SUCCESS)
            {
                cxt[needed_log_topics[0]] = "fail";
            }
            else
            {
                cxt[needed_log_topics[0]] = "pass";
            }

            return PASS_WITH_REPORT(cxt);
        }

        /// <summary>
        /// Set in set_parameter from runtime.use_zephyr_process.
        /// </summary>
        bool use_zephyr_process = false;

        /// <summary>
        /// Run the device data set hook and collect the device data it generates
        /// </summary>
        /// <returns>error context t</returns>
        public ErrorContext run_get_device_data_set()
        {
            // Declared outside the lock so the parsed result can be checked after the lock is
            // released.
            DeviceDataSet device_data_set;
            // The hook runs while get_custom_data_lock is held, so runs of this hook and the
            // post-use hooks that take the same lock never overlap.
            lock (LockMgr.Inst.get_custom_data_lock)
            {
                // Output path the hook is expected to write its XML to.
                UniqueTempFilePath temp_path = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
                string text = DIMgr.get<XmlSer>().Serialize(xml_attr);
                DTrace("Temp input: \n" + text + "\n");
                UniqueTempFilePath temp_input_path = EnhanceFile.WriteAllTextToTempFile(text, ".xml");
                DTrace("Temp input path: " + temp_input_path.Path);

                // Builds the configured command followed by two quoted arguments: the input XML
                // path, then the output path.
                string cmd = $"{device_data_set_cmd} \"{temp_input_path}\" " + $"\"{temp_path}\"";
                // Any non-zero exit code fails the step with code 1 before the output file is
                // looked at.
                int ret = win_cmd.run(cmd, -1);
                if (ret != 0)
                {
                    return ERROR((int)ErrorCode.CALL_DEV_DATA_SET_HOOK_FAIL, msg: "run_get_device_data_set");
                }

                DInfo($"Call generate device data set hook success");
                // A zero exit code is not enough: the hook must also have created the output file,
                // otherwise code 2 is returned.
                if (!file_exist_func(temp_path.Path))
                {
                    return ERROR((int)ErrorCode.NOT_GENERATE_DEV_DATA_SET_XML, msg: "run_get_device_data_set");
                }

                DInfo($"find generate device data set XML {temp_path}");
                // Any exception during deserialization becomes code 3; the exception detail is not
                // kept.
                try
                {
                    device_data_set = xml_ser.DeserializeObject(temp_path.Path, typeof(DeviceDataSet)) as DeviceDataSet;
                }
                catch
                {
                    return ERROR((int)ErrorCode.DESER_DEV_DATA_SET_XML_FAIL, msg: "run_get_device_data_set");
                }
            }

            // The parsed file must have the wrapper element (else code 4) and at least one entry
            // (else code 5).
            if (device_data_set.legacy_wrapper == null)
            {
                return ERROR((int)ErrorCode.DEV_DATA_SET_XML_NO_DEVICE_TAG, msg: "run_get_device_data_set");
            }

            if (device_data_set.legacy_wrapper.device_data_entries == null || device_data_set.legacy_wrapper.device_data_entries.Count == 0)
            {
                return ERROR((int)ErrorCode.DEV_DATA_SET_XML_NO_NVDS_TAG, msg: "run_get_device_data_set");
            }

            DInfo("device data set XML deserialize suceess");
            // Saves the index the hook returned. TaskPostUseCustomDataHooks later passes it back
            // with the device result and then clears it.
            shared_context.custom_dev_data_set_hook_identify = device_data_set.legacy_wrapper.index;

            foreach (LegacyDeviceDataEntry device_data_set_entry in device_data_set.legacy_wrapper.device_data_entries)
            {
                DTrace($"find {device_data_set_entry.storage_region} data: {device_data_set_entry.tag}, " + device_data_set_entry.value);

                // Drops the first two characters of the tag and parses the rest as one hex byte.
                // For example, "0x2A" gives "2A", which is 42. Text that is not hex, or that
                // exceeds 0xFF such as "0x1FF", makes isTypeNvds false.
                bool isTypeNvds = byte.TryParse(device_data_set_entry.tag.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out byte tagByte);
                // A Persistent entry must have a byte tag, otherwise it fails with code 6 and
                // reports the tag.
                if (!isTypeNvds && device_data_set_entry.storage_region == LegacyStorageRegion.Persistent)
                {
                    return ERROR((int)ErrorCode.ADD_PERMANENT_DEV_DATA_SET_FAIL, new ErrorContextVariable() { { "tag", device_data_set_entry.tag } }, msg: "run_get_device_data_set");
                }

                byte[] value_in_bytes = DataConverter
                    .HexStringToByteArray(device_data_set_entry.value);

                // Every Volatile entry is first added to volatile_dev_data_helper by its string
                // tag. A non-byte tag is then rejected with code 7 unless use_zephyr_process is
                // set; in that case it is kept only in the helper.
                if (device_data_set_entry.storage_region == LegacyStorageRegion.Volatile)
                {
                    shared_context.volatile_dev_data_helper
                        .add_data(device_data_set_entry.tag, value_in_bytes);

                    if (!isTypeNvds)
                    {
                        if (!use_zephyr_process)
                            return ERROR((int)ErrorCode.ADD_VOLATILE_DEV_DATA_SET_FAIL, new ErrorContextVariable() { { "tag", device_data_set_entry.tag } }, msg: "run_get_device_data_set");
                    }

                }


                // Entries whose tag is not a hex byte stop here, so they never reach the NVDS or
                // BD address handling below.
                if (!isTypeNvds)
                    continue;

                NvdsTags tag = (NvdsTags)tagByte;
                // A BDADDR tag also sets the device address in the shared context and marks it as
                // obtained by the external process, in either storage region.
                if (tag == NvdsTags.BDADDR)
                {
                    shared_context.bd_address = value_in_bytes;
                    shared_context.bd_address_from = GetInforMethod.BY_EXTERNAL_PROCESS;
                }

                // Volatile NVDS tags go into the pending burn NVDS file, which is created blank on
                // first use. If the tag already exists, its value and length are replaced and
                // _orilen is cleared; otherwise a new not-locked TLV is written in. The last entry
                // for a tag wins.
                if (device_data_set_entry.storage_region == LegacyStorageRegion.Volatile)
                {
                    if (shared_context.nvds_pending_burn == null)
                    {
                        shared_context.nvds_pending_burn = NVDSFile.get_blank_flash_rram_nvds_file();
                    }
                    TLV tlv = shared_context.nvds_pending_burn.FindTag(tag, false);
                    if (tlv != null)
                    {
                        tlv.Value = value_in_bytes;
                        tlv.Len = value_in_bytes.Length;
                        tlv._orilen = null;
                    }
                    else
                    {
                        tlv = new TLV(tag, TLV.NOT_LOCKED_ERASED, value_in_bytes);
                        shared_context.nvds_pending_burn.OverwriteTag(tlv, false);
                    }

                }
                else if (device_data_set_entry.storage_region == LegacyStorageRegion.Persistent)
                {
                    // Persistent tags are appended as new not-locked TLVs to
                    // addition_permanent_nvds.
                    TLV addition_tlv = new TLV(tag, TLV.NOT_LOCKED_ERASED, value_in_bytes);
                    shared_context.addition_permanent_nvds.Add(addition_tlv);
                }
            }

            DInfo("Get device data set success!");
            // Reached only after every entry is handled. An error partway through returns with
            // earlier entries already applied to shared_context.
            return PASS();
        }

        /// <summary>
        /// Run the custom bin hook and collect the bin actions it generates
        /// </summary>
        /// <returns>error context t</returns>
        public ErrorContext run_get_custom_bin()
        {
            // Assigned under the lock; declared outside it so the action list can be walked after
            // the lock is released.
            CustomBinHookInputXml deliver_bins_attrs = null;
            lock (LockMgr.Inst.get_custom_data_lock)
            {
                // The output path reserved here has a .xml extension, unlike the .tmp output path
                // in run_get_device_data_set.
                UniqueTempFilePath temp_path = EnhanceFile.GetAutoDeleteTempFileName(".xml");
                string text = DIMgr.get<XmlSer>().Serialize(xml_attr);
                DTrace("Temp input: \n" + text + "\n");
                UniqueTempFilePath temp_input_path = EnhanceFile.WriteAllTextToTempFile(text, ".xml");
                DTrace("Temp input path: " + temp_input_path.Path);

                // Same argument layout as the device data set hook: the quoted input XML path,
                // then the quoted output path.
                string cmd = $"{custom_bin_cmd} \"{temp_input_path}\" " + $"\"{temp_path}\"";
                int ret = win_cmd.run(cmd, -1);
                if (ret != 0)
                {
                    return ERROR((int)ErrorCode.CALL_CUSTOM_BIN_HOOK_FAIL, msg: "run_get_custom_bin");
                }

                DInfo("Run generate custom bin hook success");
                if (!file_exist_func(temp_path.Path))
                {
                    return ERROR((int)ErrorCode.NOT_GENERATE_CUSTOM_BIN_XML, msg: "run_get_custom_bin");
                }

                DInfo("Find custom bin XML: " + temp_path.Path);
                try
                {
                    deliver_bins_attrs = DIMgr.get<XmlSer>().DeserializeFile<CustomBinHookInputXml>(temp_path.Path);
                }
                catch
                {
                    return ERROR((int)ErrorCode.DESER_CUSTOM_BIN_XML_FAIL, msg: "run_get_custom_bin");
                }
            }

            // No action list, or an empty one, fails with code 11; otherwise the returned index is
            // stored for the post-use hook.
            if (deliver_bins_attrs.actions == null || deliver_bins_attrs.actions.Count == 0)
            {
                return ERROR((int)ErrorCode.CUSTOM_BIN_XML_NO_ACTION, msg: "run_get_custom_bin");
            }

            DInfo("Custom bin XML deserialize suceess");
            shared_context.custom_bin_hook_identify = deliver_bins_attrs.index;

            // Each action is matched by runtime type in the order WriteToRram, WriteToFlash,
            // EraseRram, EraseFlash. An action of any other type adds nothing, and actions keep
            // the order the hook listed them in.
            foreach (BinActionBase bin in deliver_bins_attrs.actions)
            {
                // An RRAM write parses offset into bin_addr and needs its file to exist. Otherwise
                // it fails with code 12, reporting the bin name and path.
                WriteToRram action_write_to_rram = bin as WriteToRram;
                if (action_write_to_rram != null)
                {
                    DTrace("find \"" + bin.bin_name + "\" bin, action: "
                        + typeof(WriteToRram).Name
                        + ", address: " + bin.offset
                        + ", path: " + action_write_to_rram.path);
                    UInt32 address = DataConverter.StrToUInt32(bin.offset);
                    if (!file_exist_func(action_write_to_rram.path))
                    {
                        return ERROR((int)ErrorCode.RRAM_BIN_PATH_NOT_EXIST, new ErrorContextVariable() { { "bin_name", bin.bin_name }, { "path", action_write_to_rram.path } }, msg: "run_get_custom_bin");
                    }
                    shared_context.bins_pending_burn.Add(new ProgramInfo()
                    {
                        bin_name = bin.bin_name,
                        bin_addr = address,
                        bin_file = action_write_to_rram.path,
                        write_type = "RRAM",
                    });

                    continue;
                }

                // A flash write stores the offset as region_start and the parsed sector_size as
                // region_size instead of bin_addr. A missing file fails with code 13.
                WriteToFlash action_write_to_flash = bin as WriteToFlash;
                if (action_write_to_flash != null)
                {
                    DTrace("find \"" + bin.bin_name + "\" bin, action: "
                        + typeof(WriteToFlash).Name
                        + ", address: " + bin.offset
                        + ", sector_size: " + action_write_to_flash.sector_size
                        + " path: " + action_write_to_flash.path);
                    UInt32 address = DataConverter.StrToUInt32(bin.offset);
                    UInt32 sector_size = DataConverter.StrToUInt32(action_write_to_flash.sector_size);
                    if (!file_exist_func(action_write_to_flash.path))
                    {
                        return ERROR((int)ErrorCode.FLASH_BIN_PATH_NOT_EXIST, new ErrorContextVariable() { { "bin_name", bin.bin_name }, { "path", action_write_to_flash.path } }, msg: "run_get_custom_bin");
                    }

                    shared_context.bins_pending_burn.Add(new ProgramInfo()
                    {
                        bin_name = bin.bin_name,
                        region_start = address,
                        region_size = sector_size,
                        bin_file = action_write_to_flash.path,
                        write_type = "Flash",
                    });

                    continue;
                }

                // An RRAM erase needs no file: the offset becomes bin_addr and size becomes
                // region_size.
                EraseRram action_erase_rram = bin as EraseRram;
                if (action_erase_rram != null)
                {
                    DTrace("find \"" + bin.bin_name + "\", action: "
                        + typeof(EraseRram).Name
                        + ", address: " + bin.offset
                        + ", size: " + action_erase_rram.size);
                    UInt32 address = DataConverter.StrToUInt32(bin.offset);
                    UInt32 size = DataConverter.StrToUInt32(action_erase_rram.size);
                    shared_context.bins_pending_burn.Add(new ProgramInfo()
                    {
                        bin_name = bin.bin_name,
                        bin_addr = address,
                        region_size = size,
                        write_type = "EraseRram",
                    });

                    continue;
                }

                // A flash erase also uses bin_addr, unlike a flash write, with sector_size as
                // region_size.
                EraseFlash action_erase_flash = bin as EraseFlash;
                if (action_erase_flash != null)
                {
                    DTrace("find \"" + bin.bin_name + "\", action: "
                        + typeof(EraseFlash).Name
                        + ", address: " + bin.offset
                        + ", sector_size: " + action_erase_flash.sector_size);
                    UInt32 address = DataConverter.StrToUInt32(bin.offset);
                    UInt32 sector_size = DataConverter.StrToUInt32(action_erase_flash.sector_size);
                    shared_context.bins_pending_burn.Add(new ProgramInfo()
                    {
                        bin_name = bin.bin_name,
                        bin_addr = address,
                        region_size = sector_size,
                        write_type = "EraseFlash",
                    });

                    continue;
                }
            }

            // As with the device data set step, a failure partway through leaves the earlier
            // actions already in bins_pending_burn.
            DInfo("Get custom bin success!");
            return PASS();
        }
    }
}    // End: namespace Belrelin.GUI
