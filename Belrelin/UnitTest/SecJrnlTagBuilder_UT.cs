/*
 * Tests SecJrnlTagBuilder.build, which reads a ProgramDeviceContext and appends
 * ProgramSecureJournalTag entries to an OpenocdInfo list. It reports its work through flags on
 * SecJrnlTagBuilderOutput and through a result exposing is_pass, is_fail and error_code. The
 * sources covered are the crystal cap trim, whose tag id depends on chip_type, the BD address,
 * extra NVDS TLVs from addition_permanent_nvds, and tags read from a sec journal file. Skipping
 * and locking of these tags are controlled by SecJrnlRules, and each test starts from an empty tag
 * list. Two tests pin the error codes returned when a required BD address or file is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.GUI;
using Belrelin.Lib;
using FakeItEasy;
using Xunit;

namespace Belrelin.UnitTest
{
    public class SecJrnlTagBuilder_UT
    {
        public SecJrnlTagBuilder_UT()
        {
            // xUnit creates the class anew per test, so each test gets its own CLib fake
            // registered with DIMgr before build runs.
            DIMgr.register_service_by_instance(A.Fake<CLib>());
        }

        [Fact]
        public void build_with_no_write_flags_adds_nothing()
        {
            // Every write source is switched off, and a zero fixed_32k_cap and a null
            // lna_tia_cali_result must also count as nothing to write, since the tag list has to
            // stay empty.
            var ctx = new ProgramDeviceContext
            {
                is_write_cap = false,
                is_write_bdaddress_to_cali_area = false,
                is_need_get_external_nvds = false,
                burn_sec_jrnl_file_enabled = false,
                fixed_32k_cap = 0,
                lna_tia_cali_result = null,
                addition_permanent_nvds = new List<TLV>(),
                secjrnl_rule = new SecJrnlRules()
            };
            var tags = new List<OpenocdInfo>();
            var output = new SecJrnlTagBuilderOutput();

            var builder = new SecJrnlTagBuilder();
            var result = builder.build(ctx, tags, output);

            Assert.True(result.is_pass);
            Assert.Empty(tags);
            Assert.False(output.is_cap_added);
            Assert.False(output.is_bd_addr_added);
        }

        [Fact]
        public void build_with_paris_b0_cap_adds_cust_cfg_tag()
        {
            var ctx = new ProgramDeviceContext
            {
                is_write_cap = true,
                is_only_write_fixed_cap = true,
                fixed_cap = 0x42,
                is_write_bdaddress_to_cali_area = false,
                is_need_get_external_nvds = false,
                burn_sec_jrnl_file_enabled = false,
                fixed_32k_cap = 0,
                lna_tia_cali_result = null,
                addition_permanent_nvds = new List<TLV>(),
                secjrnl_rule = new SecJrnlRules(),
                chip_type = ROM_VERSION.Paris_B0
            };
            var tags = new List<OpenocdInfo>();
            var output = new SecJrnlTagBuilderOutput();

            var builder = new SecJrnlTagBuilder();
            var result = builder.build(ctx, tags, output);

            Assert.True(result.is_pass);
            Assert.True(output.is_cap_added);
            Assert.Single(tags);
            var jrnlTag = (ProgramSecureJournalTag)tags[0];
            // For Paris_B0 the trim goes under tag 0xBD. The test for Perth expects 0xC2 for
            // the same inputs, so the tag choice depends on chip_type.
            Assert.Equal(0xBD, jrnlTag.tag);
            // The payload length is fixed at 8 bytes for both chip types, whatever fixed_cap holds
            // (0x42 here, 0x30 in the Perth case).
            Assert.Equal(8, jrnlTag.data.Length);
        }

        [Fact]
        public void build_with_bd_addr_adds_bdaddr_tag()
        {
            // A six-byte address, which build needs once is_write_bdaddress_to_cali_area is on;
            // the null case further down fails instead.
            var bd = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 };
            var ctx = new ProgramDeviceContext
            {
                is_write_cap = false,
                is_write_bdaddress_to_cali_area = true,
                bd_address = bd,
                is_need_get_external_nvds = false,
                burn_sec_jrnl_file_enabled = false,
                fixed_32k_cap = 0,
                lna_tia_cali_result = null,
                addition_permanent_nvds = new List<TLV>(),
                secjrnl_rule = new SecJrnlRules()
            };
            var tags = new List<OpenocdInfo>();
            var output = new SecJrnlTagBuilderOutput();

            var builder = new SecJrnlTagBuilder();
            var result = builder.build(ctx, tags, output);

            Assert.True(result.is_pass);
            Assert.True(output.is_bd_addr_added);
            Assert.Single(tags);
            var jrnlTag = (ProgramSecureJournalTag)tags[0];
            // Only the tag id is checked, not how the six bytes are laid out in the payload.
            Assert.Equal(0x01, jrnlTag.tag);
        }

        [Fact]
        public void build_does_not_emit_timestamp_tag()
        {
            var tags = new List<OpenocdInfo>();
            // A default-constructed context is enough here. The result is ignored, so the test
            // only needs build not to throw and not to append tag 0xD2.
            var ctx = new ProgramDeviceContext();

            var builder = new SecJrnlTagBuilder();
            builder.build(ctx, tags, new SecJrnlTagBuilderOutput());

            // OfType skips any non-journal entries before the tag ids are compared.
            Assert.DoesNotContain(tags.OfType<ProgramSecureJournalTag>(), x => x.tag == 0xD2);
        }

        [Fact]
        public void build_with_atm34_cap_adds_xtal_cal_tag()
        {
            var ctx = new ProgramDeviceContext
            {
                is_write_cap = true,
                is_only_write_fixed_cap = true,
                fixed_cap = 0x30,
                is_write_bdaddress_to_cali_area = false,
                is_need_get_external_nvds = false,
                burn_sec_jrnl_file_enabled = false,
                fixed_32k_cap = 0,
                lna_tia_cali_result = null,
                addition_permanent_nvds = new List<TLV>(),
                secjrnl_rule = new SecJrnlRules(),
                chip_type = ROM_VERSION.Perth
            };
            var tags = new List<OpenocdInfo>();
            var output = new SecJrnlTagBuilderOutput();

            var builder = new SecJrnlTagBuilder();
            var result = builder.build(ctx, tags, output);

            Assert.True(result.is_pass);
            Assert.True(output.is_cap_added);
            Assert.Single(tags);
            var jrnlTag = (ProgramSecureJournalTag)tags[0];
            Assert.Equal(0xC2, jrnlTag.tag);
            Assert.Equal(8, jrnlTag.data.Length);
        }

        [Fact]
        public void build_external_nvds_skip_existing_skips_duplicate_tag()
        {
            // PRIVKEY (tag 2) already present in sec jrnl external NVDS
            var existingNvdsFile = new NVDSFile();
            // The journal already holds DEVNAME with payload 0x41, while the extra TLV below
            // carries 0x42. The skip therefore has to match on tag id alone, not on equal content.
            existingNvdsFile.OverwriteTag(new TLV(NvdsTags.DEVNAME, 6, new byte[] { 0x41 }), false);

            var ctx = new ProgramDeviceContext
            {
                is_write_cap = false,
                is_write_bdaddress_to_cali_area = false,
                burn_sec_jrnl_file_enabled = false,
                fixed_32k_cap = 0,
                lna_tia_cali_result = null,
                sec_jrnl = existingNvdsFile,  // external NVDS present in sec jrnl
                secjrnl_rule = new SecJrnlRules { is_default_skip_when_exist = true },
                addition_permanent_nvds = new List<TLV>
                {
                    new TLV(NvdsTags.DEVNAME, 6, new byte[] { 0x42 }) // same tag — should be skipped
                }
            };
            var tags = new List<OpenocdInfo>();
            var builder = new SecJrnlTagBuilder();
            builder.build(ctx, tags, new SecJrnlTagBuilderOutput());

            // The check is by tag id cast to byte, so no DEVNAME journal tag of any payload may
            // appear.
            Assert.DoesNotContain(
                tags.OfType<ProgramSecureJournalTag>(), x => x.tag == (byte)NvdsTags.DEVNAME);
        }

        [Fact]
        public void build_external_nvds_tags_locked_by_default_rule()
        {
            var ctx = new ProgramDeviceContext
            {
                is_write_cap = false,
                is_write_bdaddress_to_cali_area = false,
                burn_sec_jrnl_file_enabled = false,
                fixed_32k_cap = 0,
                lna_tia_cali_result = null,
                secjrnl_rule = new SecJrnlRules { is_default_need_lock = true },
                addition_permanent_nvds = new List<TLV>
                {
                    new TLV(NvdsTags.PMU_WKUP, 6, new byte[] { 0x01, 0x02, 0x03, 0x04 })
                }
            };
            var tags = new List<OpenocdInfo>();
            var builder = new SecJrnlTagBuilder();
            builder.build(ctx, tags, new SecJrnlTagBuilderOutput());

            // FirstOrDefault picks the journal tag whose id equals PMU_WKUP cast to byte.
            var jrnlTag = tags.OfType<ProgramSecureJournalTag>().FirstOrDefault(x => x.tag == (byte)NvdsTags.PMU_WKUP);
            Assert.True(jrnlTag.locked, "External NVDS tag should be locked when is_default_need_lock=true");
        }

        [Fact]
        public void build_sec_jrnl_file_skip_existing_skips_duplicate_tag()
        {
            // GetTempFileName creates an empty file and returns its path, so build sees an
            // existing file once the NVDS content is written into it.
            var tmpFile = Path.GetTempFileName();
            try
            {
                // Write a file that already has TAG_ID_USER_DATA (183)
                var existingFile = new NVDSFile();
                existingFile.OverwriteTag(new TLV(NvdsTags.PMU_WKUP, 6, new byte[] { 0x01, 0x02, 0x03, 0x04 }), false);
                // The file now holds PMU_WKUP with payload 01 02 03 04, the same tag and bytes
                // placed in ctx.sec_jrnl below.
                existingFile.ToTmpFile(tmpFile, 0);

                // ctx.sec_jrnl has the same tag
                var sameNvdsFile = new NVDSFile();
                sameNvdsFile.OverwriteTag(new TLV(NvdsTags.PMU_WKUP, 6, new byte[] { 0x01, 0x02, 0x03, 0x04 }), false);

                // File burning is on and points at the temp file. With skip-when-exist as the
                // default rule, every tag read from the file is already present in sec_jrnl.
                var ctx = new ProgramDeviceContext
                {
                    is_write_cap = false,
                    is_write_bdaddress_to_cali_area = false,
                    burn_sec_jrnl_file_enabled = true,
                    sec_jrnl_file_path = tmpFile,
                    sec_jrnl = sameNvdsFile,  // identical to file content — all tags skipped
                    secjrnl_rule = new SecJrnlRules { is_default_skip_when_exist = true },
                    fixed_32k_cap = 0,
                    lna_tia_cali_result = null,
                    addition_permanent_nvds = new List<TLV>()
                };
                var tags = new List<OpenocdInfo>();
                var output = new SecJrnlTagBuilderOutput();
                var builder = new SecJrnlTagBuilder();
                builder.build(ctx, tags, output);

                Assert.DoesNotContain(
                    tags.OfType<ProgramSecureJournalTag>(), x => x.tag == (byte)NvdsTags.PMU_WKUP);
                // The output flag must stay false when every file tag is skipped, not merely
                // because the file was read.
                Assert.False(output.is_sec_jrnl_file_tags_added, "No tags should be reported added when all file tags are skipped");
            }
            finally
            {
                // Runs even when an assertion fails, so the temp file is removed either way.
                File.Delete(tmpFile);
            }
        }

        [Fact]
        public void build_bd_addr_is_null_when_write_enabled_returns_bda_not_set_error()
        {
            var ctx = new ProgramDeviceContext
            {
                is_write_cap = false,
                is_write_bdaddress_to_cali_area = true,
                bd_address = null,
                is_need_get_external_nvds = false,
                burn_sec_jrnl_file_enabled = false,
                fixed_32k_cap = 0,
                lna_tia_cali_result = null,
                addition_permanent_nvds = new List<TLV>(),
                secjrnl_rule = new SecJrnlRules()
            };
            var tags = new List<OpenocdInfo>();
            var output = new SecJrnlTagBuilderOutput();

            var builder = new SecJrnlTagBuilder();
            // Build is expected to return a failing result rather than throw when the address is
            // null.
            var result = builder.build(ctx, tags, output);

            Assert.True(result.is_fail);
            Assert.Equal(9, result.error_code); // BD_ADDRESS_NOT_SET
        }

        [Fact]
        public void build_sec_jrnl_file_not_exist_returns_sec_jrnl_file_not_exist_error()
        {
            var ctx = new ProgramDeviceContext
            {
                is_write_cap = false,
                is_write_bdaddress_to_cali_area = false,
                is_need_get_external_nvds = false,
                burn_sec_jrnl_file_enabled = true,
                sec_jrnl_file_path = @"C:\nonexistent_sec_jrnl_12345.bin",
                fixed_32k_cap = 0,
                lna_tia_cali_result = null,
                addition_permanent_nvds = new List<TLV>(),
                secjrnl_rule = new SecJrnlRules()
            };
            var tags = new List<OpenocdInfo>();
            var output = new SecJrnlTagBuilderOutput();

            var builder = new SecJrnlTagBuilder();
            // With no other source enabled, the missing file alone must make the result fail.
            var result = builder.build(ctx, tags, output);

            Assert.True(result.is_fail);
            Assert.Equal(8, result.error_code); // SEC_JRNL_FILE_NOT_EXIST
        }
    }
}
