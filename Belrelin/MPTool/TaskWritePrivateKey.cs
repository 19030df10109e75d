/*
 * Writes up to eight private key slots to the device, on any chip except ATM1 and ATM2.
 * set_parameter collects Slot0 to Slot7 in order. run writes each non-empty one, using its list
 * position as the slot number, and stops at the first failure.
 */
using Belrelin.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belrelin.MPTool
{
    public class TaskWritePrivateKey : ForMPItemCollectionTask
    {
        private ushort device_id;
        /// <summary>
        /// Appended to and never cleared, so after one set_parameter call it holds eight entries,
        /// one per slot.
        /// </summary>
        private List<byte[]> slots = new List<byte[]>();
        public override void init_runtime_runners()
        {
            return;
        }
        public override bool limited_chip_version(ROM_VERSION rom_version)
        {
            if (rom_version == ROM_VERSION.ROM_VERSION_ATM1 || rom_version == ROM_VERSION.ROM_VERSION_ATM2)
            {
                return false;
            }
            return true;
        }
        public override ReturnVar<bool> set_parameter(object setting)
        {
            SettingObjectForParallelTask temp_setting = setting as SettingObjectForParallelTask;
            device_id = temp_setting.device.device_id;

            DDebug(String.Format("device_id= {0}", device_id));

            slots.Add(temp_setting.tester.write_private_key.Slot0);
            slots.Add(temp_setting.tester.write_private_key.Slot1);
            slots.Add(temp_setting.tester.write_private_key.Slot2);
            slots.Add(temp_setting.tester.write_private_key.Slot3);
            slots.Add(temp_setting.tester.write_private_key.Slot4);
            slots.Add(temp_setting.tester.write_private_key.Slot5);
            slots.Add(temp_setting.tester.write_private_key.Slot6);
            slots.Add(temp_setting.tester.write_private_key.Slot7);
            return FunctionSuccess;
        }

        public override ReturnVar<bool> run()
        {
            for (int i = 0; i < slots.Count(); i++)
            {
                byte[] key = slots[i];
                // A null or empty key leaves that slot unwritten without failing the task.
                if (key == null || key.Length == 0)
                    continue;
                // The slot number is the list index cast to a byte.
                ReturnVar<bool> ret = AtmMeasure.PrisaRenWritePrivateKey(device_id, (byte)i, key);
                if (!ret.ret)
                {
                    // The error names the slot; for example, a failure message X on slot 3 becomes
                    // slot #3 X.
                    return new ReturnVar<bool>() { ret = ret.ret, msg = $"slot #{i} " + ret.msg };
                }
            }
            return FunctionSuccess;
        }

        public override CsvResultReturnVar result_for_csv(
            string[] needed_log_topics, ReturnVar<bool> ret_set_param, ReturnVar<bool> ret_run)
        {
            CsvResultReturnVar retval = new CsvResultReturnVar(FunctionSuccess);
            // Pass needs both phases to succeed; only the first topic is filled.
            if (!ret_set_param.ret || !ret_run.ret)
            {
                retval.CsvResult[needed_log_topics[0]] = "fail";
            }
            else
            {
                retval.CsvResult[needed_log_topics[0]] = "pass";
            }

            return retval;
        }
    }
}
