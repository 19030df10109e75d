/*
 * Builds the secure journal tag writes for a device programming run and appends them to a shared
 * list in a fixed order: crystal capacitance, Bluetooth device address, extra permanent tags from
 * the context, tags from a secure journal file, then the Perth customer configuration. The
 * capacitance and Perth steps read the matching tag already in the device journal, if any, change
 * one field and queue the whole value back. The two tag-list steps use the same rule model: a
 * default skip or lock choice, inverted for tags that extended rules set differently. When a step
 * fails, its error is returned at once, and entries from earlier steps stay in the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Belrelin.Common;
using Belrelin.Lib;

namespace Belrelin.GUI
{
    /// <summary>
    /// Secure Journal tag output information
    /// </summary>
    public class SecJrnlTagBuilderOutput
    {
        /// <summary>
        /// Each flag is set only when its step appended at least one entry.
        /// </summary>
        public bool is_cap_added = false;
        public bool is_bd_addr_added = false;
        public bool is_external_nvds_tags_added = false;
        public bool is_sec_jrnl_file_tags_added = false;
        public bool is_perth_cust_cfg_added = false;
    }

    /// <summary>
    /// Build Secure Journal tags
    /// </summary>
    public class SecJrnlTagBuilder
    {
        /// <summary>
        /// Build Secure Journal tags into OpenocdInfo list
        /// </summary>
        public InnerErrorContext build(ProgramDeviceContext ctx, List<OpenocdInfo> infos, SecJrnlTagBuilderOutput output)
        {
            // Add cap tags
            add_cap(ctx, infos, output);

            // Add address tags
            InnerErrorContext bdAddrResult = add_bd_addr(ctx, infos, output);
            // Only the address step and the file step can fail; the cap, external tag and Perth
            // steps have no error result.
            if (bdAddrResult.is_fail)
            {
                return bdAddrResult;
            }

            // Add external NVDS tags (from SecureJournal workflow)
            add_external_nvds_tags(ctx, infos, output);

            // Add sec jrnl file tags
            InnerErrorContext secJrnlFileResult = add_sec_jrnl_file_tags(ctx, infos, output);
            if (secJrnlFileResult.is_fail)
            {
                return secJrnlFileResult;
            }

            // Add PERTH CUST_CFG entry with LNA/TIA calibration data
            add_perth_cust_cfg(ctx, infos, output);

            return InnerErrorContext.PASS();
        }

        /// <summary>
        /// Add capacitance tags
        /// </summary>
        private void add_cap(ProgramDeviceContext ctx, List<OpenocdInfo> infos, SecJrnlTagBuilderOutput output)
        {
            if (!ctx.is_write_cap)
            {
                return;
            }

            // The fixed cap wins when only-fixed is set; for example, cap 40 with fixed_cap 32
            // writes 32.
            uint capToWrite = ctx.is_only_write_fixed_cap ? ctx.fixed_cap : ctx.cap;

            // Paris_B0 writes the CUST_CFG value as tag 189, and every other chip writes the
            // XTAL_CAL value as tag 194.
            if (ctx.chip_type == Belrelin.Common.ROM_VERSION.Paris_B0)
            {
                // PARIS: read-modify-write CUST_CFG
                TLV existingTag = ctx.sec_jrnl != null ? ctx.sec_jrnl.FindTag(NvdsTags.CUST_CFG) : null;
                // Starting from the device's existing CUST_CFG keeps its other fields; when there
                // is no journal or no tag, a new configuration is created and only Cap is set.
                ParisCustCfgHelper cfgHelper = existingTag != null
                    ? ParisCustCfgHelper.load_cust_cfg_from_bytes(existingTag.Value)
                    : ParisCustCfgHelper.create_new_cust_cfg();

                cfgHelper.cust_cfg.Cap = (ushort)capToWrite;

                // Status 6 is the same value as the 0x06 marked ACTIVE | VALID in the other tag
                // writes here.
                infos.Add(new ProgramSecureJournalTag
                {
                    tag = 189,
                    status = 6,
                    data = cfgHelper.cust_cfg_bytes
                });
            }
            else
            {
                // ATM33/ATM34: tag 194
                TLV existingAtmTag = ctx.sec_jrnl != null ? ctx.sec_jrnl.FindTag(NvdsTags.XTAL_CAL) : null;
                // Same read-modify-write as the Paris branch, applied to the XTAL_CAL tag.
                Atm34XtalCalHelper calHelper = existingAtmTag != null
                    ? Atm34XtalCalHelper.load_from_bytes(existingAtmTag.Value)
                    : Atm34XtalCalHelper.create_new();

                calHelper.xtal_cal.Cap = (ushort)capToWrite;

                infos.Add(new ProgramSecureJournalTag
                {
                    tag = 194,
                    status = 6,
                    data = calHelper.bytes
                });
            }

            output.is_cap_added = true;
        }

        /// <summary>
        /// Add Bluetooth device address
        /// </summary>
        private InnerErrorContext add_bd_addr(ProgramDeviceContext ctx, List<OpenocdInfo> infos, SecJrnlTagBuilderOutput output)
        {
            if (!ctx.is_write_bdaddress_to_cali_area)
            {
                return InnerErrorContext.PASS();
            }

            // When writing is enabled but no address exists, the step fails with BDA_NOT_SET;
            // otherwise the bytes are queued under tag 0x01 as given, with no length check.
            if (ctx.bd_address == null)
            {
                return InnerErrorContext.create_inner_error_context(
                    (int)TaskProgramDeviceErrorCode.BDA_NOT_SET);
            }

            infos.Add(new ProgramSecureJournalTag { tag = 0x01, status = 6, data = ctx.bd_address });
            output.is_bd_addr_added = true;
            return InnerErrorContext.PASS();
        }

        /// <summary>
        /// Add external NVDS tags (from SecureJournal workflow)
        ///
        /// Behavior: tags already on the device are skipped or rewritten and locked
        /// according to the sec jrnl rule and its per-tag extensions
        /// </summary>
        private void add_external_nvds_tags(ProgramDeviceContext ctx, List<OpenocdInfo> infos, SecJrnlTagBuilderOutput output)
        {
            if (ctx.addition_permanent_nvds == null || ctx.addition_permanent_nvds.Count == 0)
            {
                return;
            }

            // Without a rule object both defaults are false, so tags already on the device are
            // rewritten and nothing is locked.
            bool default_skip_when_exist = ctx.secjrnl_rule != null && ctx.secjrnl_rule.is_default_skip_when_exist;
            bool default_need_lock = ctx.secjrnl_rule != null && ctx.secjrnl_rule.is_default_need_lock;

            // Tags whose rule differs from the default
            HashSet<byte> skip_toggled_tags = new HashSet<byte>();
            HashSet<byte> lock_toggled_tags = new HashSet<byte>();
            if (ctx.secjrnl_rule != null && ctx.secjrnl_rule.extend_rules != null)
            {
                foreach (ExtendSecJrnlRule rule in ctx.secjrnl_rule.extend_rules)
                {
                    // A rule equal to the default changes nothing. A differing rule puts its tag
                    // in the toggle set, and if a tag has several rules, any one that differs adds
                    // it.
                    if (rule.is_skip_when_exist != default_skip_when_exist)
                    {
                        skip_toggled_tags.Add(rule.tag);
                    }
                    if (rule.is_need_lock != default_need_lock)
                    {
                        lock_toggled_tags.Add(rule.tag);
                    }
                }
            }

            // Tags already present in the device journal
            HashSet<byte> existing_tags = new HashSet<byte>();
            if (ctx.sec_jrnl != null && ctx.sec_jrnl.Tags != null)
            {
                foreach (TLV existing in ctx.sec_jrnl.Tags)
                {
                    // Tags are compared as bytes, so only the low 8 bits of each device tag
                    // matter.
                    existing_tags.Add((byte)existing.Tag);
                }
            }

            bool is_added = false;
            foreach (var tlv in ctx.addition_permanent_nvds)
            {
                byte tag = (byte)tlv.Tag;

                // Skipping applies only to tags already on the device: the default skip flag,
                // inverted for toggled tags. For example, with default skip true, a toggled tag 5
                // on the device is rewritten, and a tag absent from the device is always written.
                bool is_skip = existing_tags.Contains(tag) && (default_skip_when_exist != skip_toggled_tags.Contains(tag));
                if (is_skip)
                {
                    continue;
                }

                // Locking ignores presence on the device: it is the default lock flag, inverted
                // for toggled tags, so default false plus a toggle gives locked.
                bool is_lock = default_need_lock != lock_toggled_tags.Contains(tag);
                // Status is taken from the context's own TLV. The value is cloned, so later
                // changes to that TLV do not alter the queued bytes.
                infos.Add(new ProgramSecureJournalTag
                {
                    tag = tag,
                    status = tlv._status,
                    data = (byte[])tlv.Value.Clone(),
                    locked = is_lock
                });
                is_added = true;
            }

            if (is_added)
            {
                output.is_external_nvds_tags_added = true;
            }
        }

        /// <summary>
        /// Add sec jrnl file tags (from Secure Journal file)
        ///
        /// Behavior: tags already on the device are skipped or rewritten and locked
        /// according to the sec jrnl rule and its per-tag extensions
        /// </summary>
        private InnerErrorContext add_sec_jrnl_file_tags(ProgramDeviceContext ctx, List<OpenocdInfo> infos, SecJrnlTagBuilderOutput output)
        {
            if (!ctx.burn_sec_jrnl_file_enabled)
            {
                return InnerErrorContext.PASS();
            }

            // A disabled step or an empty path passes silently; only a path that does not exist is
            // an error.
            if (string.IsNullOrEmpty(ctx.sec_jrnl_file_path))
            {
                // No file specified - not necessarily an error. 
                return InnerErrorContext.PASS();
            }

            if (!File.Exists(ctx.sec_jrnl_file_path))
            {
                return InnerErrorContext.create_inner_error_context(
                    (int)TaskProgramDeviceErrorCode.SEC_JRNL_FILE_NOT_EXIST,
                    variables: new ErrorContextVariable
                    {
                        { "sec_jrnl_file_path", ctx.sec_jrnl_file_path }
                    });
            }

            // Same rule resolution as add_external_nvds_tags, kept as a separate copy; the two tag
            // sources follow identical skip and lock decisions only while both copies agree.
            bool default_skip_when_exist = ctx.secjrnl_rule != null && ctx.secjrnl_rule.is_default_skip_when_exist;
            bool default_need_lock = ctx.secjrnl_rule != null && ctx.secjrnl_rule.is_default_need_lock;

            // Tags whose rule differs from the default
            HashSet<byte> skip_toggled_tags = new HashSet<byte>();
            HashSet<byte> lock_toggled_tags = new HashSet<byte>();
            if (ctx.secjrnl_rule != null && ctx.secjrnl_rule.extend_rules != null)
            {
                foreach (ExtendSecJrnlRule rule in ctx.secjrnl_rule.extend_rules)
                {
                    if (rule.is_skip_when_exist != default_skip_when_exist)
                    {
                        skip_toggled_tags.Add(rule.tag);
                    }
                    if (rule.is_need_lock != default_need_lock)
                    {
                        lock_toggled_tags.Add(rule.tag);
                    }
                }
            }

            // Tags already present in the device journal
            HashSet<byte> existing_tags = new HashSet<byte>();
            if (ctx.sec_jrnl != null && ctx.sec_jrnl.Tags != null)
            {
                foreach (TLV existing in ctx.sec_jrnl.Tags)
                {
                    existing_tags.Add((byte)existing.Tag);
                }
            }

            NVDSFile external_jrnl = NVDSFile.LoadSecJrnl(ctx.sec_jrnl_file_path, false);

            bool is_added = false;
            foreach (var tlv in external_jrnl.Tags)
            {
                // Entries that fail IS_TAG_OK are dropped without an error.
                if (!tlv.IS_TAG_OK())
                {
                    continue;
                }

                byte tag = (byte)tlv.Tag;

                bool is_skip = existing_tags.Contains(tag) && (default_skip_when_exist != skip_toggled_tags.Contains(tag));
                if (is_skip)
                {
                    continue;
                }

                bool is_lock = default_need_lock != lock_toggled_tags.Contains(tag);
                // Status is forced to 0x06 whatever the file's entry holds, unlike the external
                // tags, which keep their own status.
                infos.Add(new ProgramSecureJournalTag
                {
                    tag = tag,
                    status = 0x06,  // ACTIVE | VALID
                    data = (byte[])tlv.Value.Clone(),
                    locked = is_lock
                });
                is_added = true;
            }

            if (is_added)
            {
                output.is_sec_jrnl_file_tags_added = true;
            }

            return InnerErrorContext.PASS();
        }

        /// <summary>
        /// Add PERTH CUST_CFG sec. journal entry with overlay (LNA/TIA cal etc.)
        /// </summary>
        private void add_perth_cust_cfg(ProgramDeviceContext ctx, List<OpenocdInfo> infos, SecJrnlTagBuilderOutput output)
        {
            if (ctx.chip_type != Belrelin.Common.ROM_VERSION.Perth)
            {
                return;
            }

            // Perth writes CUST_CFG only when an LNA/TIA result exists or the 32K cap is non-zero;
            // a cap of 0 means unset and is never written.
            bool hasLnaTia = ctx.lna_tia_cali_result != null;
            bool hasCap32K = ctx.fixed_32k_cap != 0;

            if (!hasLnaTia && !hasCap32K)
            {
                return;
            }

            TLV existingTag = ctx.sec_jrnl != null ? ctx.sec_jrnl.FindTag(NvdsTags.CUST_CFG) : null;
            PerthCustCfgHelper cfgHelper = existingTag != null
                ? PerthCustCfgHelper.load_cust_cfg_from_bytes(existingTag.Value)
                : PerthCustCfgHelper.create_new_cust_cfg();

            // Applying LNA/TIA data also forces the configuration version to 1.
            if (hasLnaTia)
            {
                cfgHelper.cust_cfg.version = 1;
                cfgHelper.cust_cfg.SetLnaTiaData(ctx.lna_tia_cali_result);
            }

            if (hasCap32K)
            {
                // Both changes can land in one entry; for example, an LNA/TIA result plus cap 5
                // produce a single tag 189 carrying both.
                cfgHelper.is_has_pmu_top_pmu2 = true;
                cfgHelper.cust_cfg.Cap32K = ctx.fixed_32k_cap;
            }

            // On Perth, add_cap may already have queued a tag 194 entry; this is a separate entry
            // for tag 189.
            infos.Add(new ProgramSecureJournalTag
            {
                tag = 189,  // CUST_CFG
                status = 6,
                data = cfgHelper.cust_cfg_bytes
            });

            output.is_perth_cust_cfg_added = true;
        }
    }
}
