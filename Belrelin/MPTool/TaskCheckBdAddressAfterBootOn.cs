/*
 * Checks that the BD address stored in the device's NVDS still equals the assigned one after a
 * normal boot. set_parameter copies the assigned address and works out the NVDS region, either
 * from the info in an .ATM firmware file or from a configured start and size. run resets the
 * device, waits the configured time, dumps that region to an auto-deleting temp file, then finds
 * the BDADDR tag and compares it. result_for_csv adds the address read from the device, which
 * stays empty if run ended before reading it.
 */
using Belrelin.Common;
using System;
using System.Linq;

namespace Belrelin.MPTool
{
    public class TaskCheckBdAddressAfterBootOn : ForMPItemCollectionTask
    {
        private ushort device_id;
        private byte[] bd_addr;
        private int time_for_boot;
        private UInt32 address;
        private UInt32 size;
        String bda_from_device = "";
        private ROM_VERSION chip_type;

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
            SettingObjectForParallelTask temp_setting = setting as SettingObjectForParallelTask;
            device_id = temp_setting.device.device_id;

            DDebug(String.Format("device_id= {0}", device_id));
            if (temp_setting.device.current_BD_address == null)
            {
                return new ReturnVar<bool>() { ret = false, msg = "BD Address not specified for burning" };
            }
            // Cloned so that later changes to the device's current address do not alter the value
            // compared in run.
            bd_addr = (byte[])temp_setting.device.current_BD_address.Clone();
            string bd_addr_str = BitConverter.ToString(bd_addr).Replace("-", string.Empty);
            DDebug("bd_address= " + bd_addr_str);

            time_for_boot = temp_setting.tester.check_bd_address_after_boot_on.time_for_boot;
            chip_type = temp_setting.device.chip_type;
            // An unset chip type fails here, since it decides both the NVDS address and the dump
            // method.
            if (chip_type == ROM_VERSION.ROM_VERSION_NULL)
            {
                return new ReturnVar<bool>() { ret = false, msg = "Chip type does not set" };
            }

            string firmware_path = temp_setting.global.programming.FlashFwPath;
            // The extension test ignores case, so fw.atm and FW.ATM both use the file's NVDS info.
            if (!string.IsNullOrEmpty(firmware_path) && firmware_path.ToUpper().EndsWith(".ATM"))
            {
                AtmMeasure.AtmFile fileinfo = AtmMeasure.GetAtmFileInfor(firmware_path);
                if (chip_type == ROM_VERSION.ROM_VERSION_ATM33)
                {
                    // On ATM33 the dump address is the root address plus the NVDS start; other
                    // chips use the start alone.
                    address = fileinfo.nvds_root_address + fileinfo.nvds_start;
                }
                else
                {
                    address = fileinfo.nvds_start;
                }
                size = fileinfo.nvds_size;
            }
            else if (temp_setting.global.programming.NvdsStart != 0)
            {
                if (temp_setting.global.programming.NvdsSize == 0)
                {
                    return new ReturnVar<bool>() { ret = false, msg = "Has NVDS start address, but no size setting" };
                }
                address = temp_setting.global.programming.NvdsStart;
                size = temp_setting.global.programming.NvdsSize;
            }
            else
            {
                return new ReturnVar<bool>() { ret = false, msg = "No NVDS information, please set NVDS from or NVDS address" };
            }

            return FunctionSuccess;
        }

        public override ReturnVar<bool> run()
        {
            if(AtmMeasure.Atm_NormalReset(device_id) != 1)
            {
                return new ReturnVar<bool>() { ret = false, msg = "Boot on fail" };
            }
            // Waits time_for_boot milliseconds before reading, giving the boot that long to run.
            System.Threading.Thread.Sleep(time_for_boot);
            UniqueTempFilePath full_path = EnhanceFile.GetAutoDeleteTempFileName(".bin");
            // All chips except ATM2 are read through the RRAM dump; ATM2 uses the flash NVDS pull.
            if (chip_type != ROM_VERSION.ROM_VERSION_ATM2) 
            {
                if (AtmMeasure.Atm_MpDumpRram(device_id, full_path.Path, address, size) != 1)
                {
                    return new ReturnVar<bool>() { ret = false, msg = "Dump NVDS failed" };
                }
            }
            else
            {
                if (!AtmMeasure.PrisaRenFlashNvdsPull(device_id, full_path.Path, address, size))
                {
                    return new ReturnVar<bool>() { ret = false, msg = "Dump NVDS failed" };
                }
            }
            NVDSFile nvds = new NVDSFile();
            nvds.SetBinFile(full_path.Path, false);
            TLV bd_addr_tlv = nvds.FindTag(NvdsTags.BDADDR);
            if (bd_addr_tlv == null)
            {
                return new ReturnVar<bool>() { ret = false, msg = "No BD address in device's NVDS" };
            }

            // The reversed copy is only for display: tag bytes 01 02 03 04 05 06 print as
            // 060504030201, while the comparison below uses the tag bytes in stored order.
            byte[] bda = (byte[])bd_addr_tlv.Value.Clone();
            Array.Reverse(bda);
            bda_from_device = BitConverter.ToString(bda).Replace("-", string.Empty);
            DInfo($"BD address from device: {bda_from_device}");
            // The assigned address must hold the same bytes in the same order as the tag.
            if (!bd_addr_tlv.Value.SequenceEqual(bd_addr))
            {
                return new ReturnVar<bool>() { ret = false, msg = $"BD address is not the same." };
            }

            return FunctionSuccess;
        }

        public override CsvResultReturnVar result_for_csv(
            string[] needed_log_topics, ReturnVar<bool> ret_set_param, ReturnVar<bool> ret_run)
        {
            CsvResultReturnVar retval = new CsvResultReturnVar(FunctionSuccess);
            if (!ret_set_param.ret || !ret_run.ret)
            {
                retval.CsvResult[needed_log_topics[0]] = "fail";
            }
            else
            {
                retval.CsvResult[needed_log_topics[0]] = "pass";
            }
            retval.CsvResult[needed_log_topics[1]] = bda_from_device;
            return retval;
        }
    }
}
