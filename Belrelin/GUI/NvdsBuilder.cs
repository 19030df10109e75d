using System.Collections.Generic;
using Belrelin.Common;
using Belrelin.Lib;

namespace Belrelin.GUI
{
    /// <summary>
    /// NVDS output information
    /// </summary>
    public class NvdsBuilderOutput
    {
        public bool is_nvds_added = false;
        public bool is_gui_data_applied = false;
    }

    /// <summary>
    /// Build NVDS binary
    /// </summary>
    public class NvdsBuilder
    {
        /// <summary>
        /// Build NVDS into OpenocdInfo list
        /// </summary>
        public InnerErrorContext build(ProgramDeviceContext ctx, List<OpenocdInfo> infos, NvdsBuilderOutput output)
        {
            // Only process NVDS data type
            if (ctx.dev_data_type != VolatileDeviceDataType.BareMetal_NVDS)
            {
                return InnerErrorContext.PASS();
            }

            // An empty or absent tag set writes nothing, rather than an empty NVDS block.
            if (ctx.nvds_pending_burn == null || ctx.nvds_pending_burn.Tags == null || ctx.nvds_pending_burn.Tags.Count == 0)
            {
                return InnerErrorContext.PASS();
            }

            if (!ctx.bare_metal_nvds_slot.HasValue)
            {
                // When a firmware image is given and no slot is known, no NVDS entry is added,
                // because the image's own NVDS region is left as is.
                if (string.IsNullOrEmpty(ctx.fw_file_path))
                {
                    // Standalone NVDS update without base MPBin still needs an in-image NVDS payload.
                    string standaloneNvdsTmpPath = ctx.nvds_pending_burn.ToTmpFile(null, 4096);
                    infos.Add(new ProgramInfo
                    {
                        bin_addr = ctx.nvds_start,
                        bin_file = standaloneNvdsTmpPath,
                        bin_name = "NVDS",
                        region_start = ctx.nvds_start,
                        region_size = ctx.nvds_size,
                        storage_base_address = 0,
                        write_type = "Rram"
                    });
                    output.is_nvds_added = true;
                }
                return InnerErrorContext.PASS();
            }

            // Bare-metal overlay NVDS into the predefined NVDS region.
            ProgramInfo nvdsTag = ctx.bare_metal_nvds_slot.Value;

            // Flash ROMs (Sydney) get no padding (0); RRAM ROMs pad the NVDS file to 4096.
            int alignment = (ctx.rom_version == Belrelin.Common.ROM_VERSION.Sydney2_2 || ctx.rom_version == Belrelin.Common.ROM_VERSION.Sydney2_3)
                ? 0
                : 4096;

            string nvdsTmpPath = ctx.nvds_pending_burn.ToTmpFile(null, alignment);
            // Address, region and write type come from the slot, so the overlay lands exactly
            // where that region was defined.
            infos.Add(new ProgramInfo
            {
                bin_addr = nvdsTag.bin_addr,
                bin_file = nvdsTmpPath,
                bin_name = "NVDS",
                region_start = nvdsTag.region_start,
                region_size = nvdsTag.region_size,
                storage_base_address = nvdsTag.storage_base_address,
                write_type = nvdsTag.write_type
            });
            output.is_nvds_added = true;

            return InnerErrorContext.PASS();
        }
    }
}
