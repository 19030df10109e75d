/*
 * Prepares the Zephyr factory-data partition write for a device programming run. For a Zephyr_NVS
 * context with a partition map, it reads the partition start, size and erase block size, and
 * merges an existing factory data slot file into the context's volatile data helper. It then adds
 * the UI device name to that helper. If no data results, it appends an erase of the whole
 * partition; otherwise it writes an NVS image to a temporary file and appends that write plus a
 * secure journal tag. The helper is shared state: append_by_nvs_file and add_data must run before
 * to_nvs_file reads it out.
 */
using System;
using System.IO;
using System.Text;
using Belrelin.Lib;

namespace Belrelin.GUI
{
    /// <summary>
    /// NVS output information
    /// </summary>
    public class NvsBuilderOutput
    {
        public bool is_nvs_added = false;
        public bool is_gui_data_applied = false;
        /// <summary>
        /// Filled in as soon as the temporary path is chosen, so it holds a value even when
        /// generating the NVS file then fails.
        /// </summary>
        public string nvs_tmp_path;
    }

    /// <summary>
    /// Build NVS binary
    /// </summary>
    public class NvsBuilder
    {
        /// <summary>
        /// Build NVS into OpenocdInfo
        /// </summary>
        public InnerErrorContext build(ProgramDeviceContext ctx, System.Collections.Generic.List<OpenocdInfo> infos, NvsBuilderOutput output)
        {
            if (ctx.dev_data_type != VolatileDeviceDataType.Zephyr_NVS)
            {
                return InnerErrorContext.PASS();
            }

            // Without ATM info or a partition map there is nothing to place, and build passes
            // without touching infos.
            if (ctx.atm_file_info == null || ctx.atm_file_info.partition_map == null)
            {
                return InnerErrorContext.PASS();
            }

            var partitionMap = ctx.atm_file_info.partition_map;
            bool has_factory_data_start = partitionMap.ContainsKey("FACTORY_DATA_START");
            bool has_factory_data_size = partitionMap.ContainsKey("FACTORY_DATA_SIZE");
            bool has_erase_block_size = partitionMap.ContainsKey("ERASE_BLOCK_SIZE");
            bool has_all_fields = has_factory_data_start && has_factory_data_size && has_erase_block_size;
            // ERASE_BLOCK_SIZE takes no part in this test, so a map holding only that key counts
            // as having none and passes.
            bool has_no_factory_data_fields = !has_factory_data_start && !has_factory_data_size;

            // Validate: must have all three or none
            if (!has_all_fields && !has_no_factory_data_fields)
            {
                // For example, a start without a size fails here, and so does a start and size
                // without an erase block size.
                return InnerErrorContext.create_inner_error_context(
                    (int)TaskProgramDeviceErrorCode.FACTORY_DATA_INFO_INCOMPLETE);
            }

            // If no complete set of FACTORY_DATA fields, nothing to do
            if (!has_all_fields)
            {
                return InnerErrorContext.PASS();
            }

            // parse_uint throws on malformed text instead of returning an error context.
            uint factoryDataStart = parse_uint(partitionMap["FACTORY_DATA_START"]);
            uint factoryDataSize = parse_uint(partitionMap["FACTORY_DATA_SIZE"]);
            uint eraseBlockSize = parse_uint(partitionMap["ERASE_BLOCK_SIZE"]);

            bool hasAppendedZephyrData = false;

            if (ctx.zephyr_factory_data_slot.HasValue)
            {
                ProgramInfo factoryDataSlot = ctx.zephyr_factory_data_slot.Value;

                // The slot found in the image must describe exactly the partition in the map; any
                // difference in start or size aborts before the helper is changed.
                if (factoryDataSlot.region_start != factoryDataStart ||
                    factoryDataSlot.region_size != factoryDataSize)
                {
                    return InnerErrorContext.create_inner_error_context(
                        (int)TaskProgramDeviceErrorCode.FACTORY_DATA_SLOT_MISMATCH);
                }

                if (ctx.volatile_dev_data_helper != null)
                {
                    if (!ctx.volatile_dev_data_helper.append_by_nvs_file(factoryDataSlot.bin_file, factoryDataSize, eraseBlockSize))
                    {
                        return InnerErrorContext.create_inner_error_context(
                            (int)TaskProgramDeviceErrorCode.READ_INNER_NVS_FILE_FAIL);
                    }
                }
                // Set even when no helper exists; the later null-helper check then reports
                // GEN_NVS_FILE_FAIL instead of erasing the partition.
                hasAppendedZephyrData = true;
            }

            // The device name counts as new data only when the UI method is chosen, name writing
            // is enabled and the name is non-empty.
            bool hasNewDataFromUI = ctx.flash_nvds_method == GetInforMethod.BY_UI &&
                                     ctx.is_write_devname &&
                                     !string.IsNullOrEmpty(ctx.devname);

            // Safety net: ensure device name is written if user checked the option
            if (hasNewDataFromUI && ctx.volatile_dev_data_helper != null)
            {
                // Stored under the key "02" as ASCII bytes; Encoding.ASCII turns any non-ASCII
                // character into '?'.
                ctx.volatile_dev_data_helper.add_data(
                    "02",
                    Encoding.ASCII.GetBytes(ctx.devname));
            }

            bool hasDataFromAtm = hasAppendedZephyrData || hasNewDataFromUI ||
                (ctx.volatile_dev_data_helper != null && ctx.volatile_dev_data_helper.count_of_prepare_program_data() > 0);

            // With no slot data, no UI name and nothing pending in the helper, the partition is
            // erased rather than written, so no file is needed.
            if (!hasDataFromAtm)
            {
                // No data at all - erase the factory data sector
                infos.Add(new ProgramInfo
                {
                    bin_addr = factoryDataStart,
                    bin_file = "",
                    bin_name = "FACTORY_DATA",
                    region_start = factoryDataStart,
                    region_size = factoryDataSize,
                    storage_base_address = 0,
                    write_type = "EraseRram"
                });
                return InnerErrorContext.PASS();
            }

            string tmpFilePath = Belrelin.Common.EnhanceFile.GetTempFileName(".tmp").Path;
            output.nvs_tmp_path = tmpFilePath;

            if (ctx.volatile_dev_data_helper == null ||
                !ctx.volatile_dev_data_helper.to_nvs_file(tmpFilePath, factoryDataSize, eraseBlockSize))
            {
                return InnerErrorContext.create_inner_error_context(
                    (int)TaskProgramDeviceErrorCode.GEN_NVS_FILE_FAIL);
            }

            infos.Add(new ProgramInfo
            {
                bin_addr = factoryDataStart,
                bin_file = tmpFilePath,
                bin_name = "FACTORY_DATA",
                region_start = factoryDataStart,
                region_size = factoryDataSize,
                storage_base_address = 0,
                write_type = "Rram"
            });

            // Queued only on the write path, after the FACTORY_DATA entry, and never when the
            // partition is erased.
            infos.Add(new ProgramSecureJournalTag
            {
                tag = 224,
                status = 0x06, // ACTIVE | VALID
                data = new byte[0]  // Zero length
            });

            output.is_nvs_added = true;
            return InnerErrorContext.PASS();
        }

        /// <summary>
        /// Accepts decimal or a hex value with a "0x" or "0X" prefix, so "0x1000" and "4096" both
        /// give 4096; text such as "1000h" throws FormatException.
        /// </summary>
        private uint parse_uint(string value)
        {
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return Convert.ToUInt32(value.Substring(2), 16);
            }
            return uint.Parse(value);
        }
    }
}
