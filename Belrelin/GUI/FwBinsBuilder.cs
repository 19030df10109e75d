/*
 * Gathers the firmware image entries for one device programming run into a shared list of
 * programming operations, and reports through an output object what kind of firmware file was
 * given. When no firmware path is set, build returns pass without doing anything. Otherwise it
 * appends entries in a fixed order: the context's raw bins except the volatile-data slot, then the
 * bins listed in a user bin settings file, then any bins pending burn. The output flags are set
 * only after every step succeeds, so they stay unchanged when a missing user bin file returns an
 * error.
 */
using System.Collections.Generic;
using System.IO;

namespace Belrelin.GUI
{
    /// <summary>
    /// FW binaries output information
    /// </summary>
    public class FwBinsBuilderOutput
    {
        /// <summary>
        /// Set true only after build has appended every firmware-related entry; stays false when no
        /// firmware path was given or when an error was returned.
        /// </summary>
        public bool is_fw_added = false;
        public bool is_atm = false;
        public bool is_mpbin = false;
    }

    /// <summary>
    /// Build firmware binaries
    /// </summary>
    public class FwBinsBuilder
    {
        /// <summary>
        /// Build FW binaries into OpenocdInfo list
        /// </summary>
        public InnerErrorContext build(ProgramDeviceContext ctx, List<Belrelin.Lib.OpenocdInfo> infos, FwBinsBuilderOutput output)
        {
            if (string.IsNullOrEmpty(ctx.fw_file_path))
            {
                return InnerErrorContext.PASS();
            }
            // The extension is upper-cased, so ".atm" and ".ATM" both set is_atm; a path with no
            // extension gives an empty string, and then neither flag is set.
            string ext = Path.GetExtension(ctx.fw_file_path).ToUpper();
            // The slot skipped here gets its own entry from the NVDS or NVS builder; for example,
            // a Zephyr_NVS context drops a raw bin named FACTORY_DATA but keeps one named NVDS.
            string nvds_name = ctx.dev_data_type == VolatileDeviceDataType.Zephyr_NVS ? "FACTORY_DATA" : "NVDS";
            if (ctx.raw_bins != null)
            {
                foreach (var info in ctx.raw_bins)
                {
                    if (info.bin_name == nvds_name)
                    {
                        continue;
                    }
                    infos.Add(info);
                }
            }

            // Handle user bins
            if (ctx.user_bin_from == Belrelin.Lib.UserBinFileFrom.UserBinSettingFile || ctx.user_bin_from == Belrelin.Lib.UserBinFileFrom.MergeUserBinAndAtmFile)
            {
                // Raw bins already appended stay in infos when this error returns.
                if (!File.Exists(ctx.user_bin_file_path))
                {
                    return InnerErrorContext.create_inner_error_context(
                        (int)TaskProgramDeviceErrorCode.USER_BIN_NOT_EXIST,
                        variables: new ErrorContextVariable { { "user_bin_file_path", ctx.user_bin_file_path } });
                }
                Belrelin.XML.UserBins userBins = Belrelin.XML.UserBins.Load(ctx.user_bin_file_path);
                foreach (Belrelin.XML.Bin bin in userBins.bins)
                {
                    // Every XML bin becomes a Flash write with storage base 0; its file path goes
                    // through the loaded settings object before it is stored.
                    infos.Add(new Belrelin.Lib.ProgramInfo
                    {
                        bin_addr = bin.address,
                        bin_file = userBins.get_absolute_path_inner_xml(bin.path),
                        bin_name = bin.name,
                        region_start = bin.region_start,
                        region_size = bin.region_size,
                        storage_base_address = 0,
                        write_type = "Flash"
                    });
                }
            }

            // Handle bins pending burn
            if (ctx.bins_pending_burn != null)
            {
                foreach (var info in ctx.bins_pending_burn)
                {
                    infos.Add(info);
                }
            }

            output.is_fw_added = true;
            output.is_atm = ext == ".ATM";
            output.is_mpbin = ext == ".MPBIN";
            return InnerErrorContext.PASS();
        }
    }
}
