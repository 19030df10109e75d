/*
 * Checks that the BD address stored in a device's NVDS matches the address the device should have.
 * set_parameter must run first: it captures the device id, expected address and chip type, and
 * works out the NVDS region's address and size. run dumps that region into a temporary file,
 * parses it, finds the BDADDR tag and compares it byte for byte with the expected address.
 * result_for_csv then reports pass or fail and the address that run read back.
 */
using Belrelin.Common;
using System;
using System.Linq;

namespace Belrelin.MPTool
{
    public class TaskCheckBdAddress : ForMPItemCollectionTask
    {
        /// <summary>
        /// Set by set_parameter and read by run, so run depends on set_parameter having succeeded.
        /// </summary>
        ushort device_id;
        byte[] bd_addr;
        uint address;
        uint size;
        ROM_VERSION chip_type;
        public override void init_runtime_runners()
        {

        }

        /// <summary>
        /// Returning true lets this check run on every ROM_VERSION.
        /// </summary>
        public override bool limited_chip_version(ROM_VERSION rom_version)
        {
            // for all chip versions
            return true;
        }

        public override ReturnVar<bool> set_parameter(object setting)
        {
            var set_obj = setting as SettingObjectForParallelTask;
            this.device_id = set_obj.device.device_id;
            DDebug(string.Format("device_id= {0}", device_id));
            if (set_obj.device.current_BD_address == null)
            {
                return new ReturnVar<bool>()
                {
                    ret = false,
                    msg = "BD Address not specified for burning"
                };
            }
            // A private copy keeps the expected value fixed even if the device's array changes
            // after set up.
            this.bd_addr = (byte[])set_obj.device.current_BD_address.Clone();
            // Hex string for the log only, for example bytes 11 22 33 44 55 66 become
            // "112233445566".
            var tmp0 = BitConverter.ToString(bd_addr).Replace("-", string.Empty);
            DDebug("bd_address= " + tmp0);
            chip_type = set_obj.device.chip_type;
            if (chip_type == ROM_VERSION.None)
            {
                return new ReturnVar<bool>()
                {
                    ret = false,
                    msg = "Chip type does not set"
                };
            }

            string fw_path = set_obj.global.programming.FlashFwPath;
            // ToUpper makes the ".ATM" suffix test case-insensitive, and the NVDS region is then
            // read from that file's header.
            if (!string.IsNullOrEmpty(fw_path) && fw_path.ToUpper().EndsWith(".ATM"))
            {
                var file = AtmMeasure.GetAtmFileInfor(fw_path);
                // For Omega_B the file's NVDS start is relative, so the root address is added to
                // it; other chips use the start as is.
                if (chip_type == ROM_VERSION.Omega_B)
                {
                    address = file.nvds_root_address + file.nvds_start;
                }
                else
                {
                    address = file.nvds_start;
                }

                size = file.nvds_size;
            }
            else if (set_obj.global.programming.NvdsStart != 0)
            {
                // A start address with no size cannot describe a region, so this is rejected
                // rather than dumping zero bytes.
                if (set_obj.global.programming.NvdsSize == 0)
                {
                    return new ReturnVar<bool>()
                    {
                        ret = false,
                        msg = "Has NVDS start address, but no size setting"
                    };
                }
                address = set_obj.global.programming.NvdsStart;
                size = set_obj.global.programming.NvdsSize;
            }
            else
            {
                // Neither an ATM file nor a manual NVDS start is set, so there is no region to
                // read.
                return new ReturnVar<bool>()
                {
                    ret = false,
                    msg = "No NVDS information, please set NVDS from or NVDS address"
                };
            }

            return FunctionSuccess;
        }

        //return true if success
        public override ReturnVar<bool> run()
        {
            // The dump goes to a temporary .bin file that is removed automatically.
            var tmp = EnhanceFile.GetAutoDeleteTempFileName(".bin");
            // Omega_C uses a flash pull that returns bool; other chips use an RRAM dump that
            // signals success with 1.
            if (chip_type == ROM_VERSION.Omega_C)
            {
                if (AtmMeasure.PrisaRenFlashNvdsPull(device_id, tmp.Path, address, size))
                {
                    var file = new NVDSFile();
                    file.SetBinFile(tmp.Path, false);
                    var bda = file.FindTag(NvdsTags.BDADDR, false);
                    if (bda == null)
                    {
                        return new ReturnVar<bool>()
                        {
                            ret = false,
                            msg = "No BD address in device's NVDS"
                        };
                    }
                    // The tag bytes are reversed only for display, for example stored 66 55 44 33
                    // 22 11 logs as "112233445566".
                    var reverse = (byte[])bda.Value.Clone();
                    Array.Reverse(reverse);
                    bda_from_device = BitConverter.ToString(reverse).Replace("-", string.Empty);
                    DInfo("BD address from device: " + bda_from_device);
                    // The comparison uses the unreversed tag bytes, so the expected address must
                    // be in the same byte order as NVDS storage.
                    if (bda.Value.SequenceEqual(bd_addr))
                    {
                        return FunctionSuccess;
                    }
                    else
                    {
                        return new ReturnVar<bool>()
                        {
                            ret = false,
                            msg = "BD address is not the same."
                        };
                    }
                }
                else
                {
                    return new ReturnVar<bool>()
                    {
                        ret = false,
                        msg = "Dump NVDS failed"
                    };
                }
            }
            else
            {
                // Same parse and compare steps as the Omega_C branch, differing only in how the
                // region is dumped.
                if (AtmMeasure.Atm_MpDumpRram(device_id, tmp.Path, address, size) == 1)
                {
                    var file = new NVDSFile();
                    file.SetBinFile(tmp.Path, false);
                    var bda = file.FindTag(NvdsTags.BDADDR, false);
                    if (bda == null)
                    {
                        return new ReturnVar<bool>()
                        {
                            ret = false,
                            msg = "No BD address in device's NVDS"
                        };
                    }
                    var reverse = (byte[])bda.Value.Clone();
                    Array.Reverse(reverse);
                    bda_from_device = BitConverter.ToString(reverse).Replace("-", string.Empty);
                    DInfo("BD address from device: " + bda_from_device);
                    if (bda.Value.SequenceEqual(bd_addr))
                    {
                        return FunctionSuccess;
                    }
                    else
                    {
                        return new ReturnVar<bool>()
                        {
                            ret = false,
                            msg = "BD address is not the same."
                        };
                    }
                }
                else
                {
                    return new ReturnVar<bool>()
                    {
                        ret = false,
                        msg = "Dump NVDS failed"
                    };
                }
            }
        }

        /// <summary>
        /// Starts empty, so on a fresh instance the CSV column stays empty if run never reached the
        /// tag read.
        /// </summary>
        string bda_from_device = "";
        /// <summary>
        /// needed_log_topics must hold at least two keys: index 0 gets the verdict, index 1 the
        /// address read back.
        /// </summary>
        public override CsvResultReturnVar result_for_csv(string[] needed_log_topics, ReturnVar<bool> ret_set_param, ReturnVar<bool> ret_run)
        {
            CsvResultReturnVar ret = new CsvResultReturnVar(FunctionSuccess);

            // Failure in either step marks the result "fail", even when run happened to succeed.
            if (!ret_set_param.ret || !ret_run.ret)
            {
                ret.CsvResult[needed_log_topics[0]] = "fail";
            }
            else
            {
                ret.CsvResult[needed_log_topics[0]] = "pass";
            }
            ret.CsvResult[needed_log_topics[1]] = this.bda_from_device;
            return ret;
        }

    }


}
