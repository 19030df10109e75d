/*
 * xUnit tests for NvsBuilder.build, which turns a ProgramDeviceContext into OpenocdInfo entries
 * appended to a caller-supplied list, and flags on an NvsBuilderOutput. Each test builds a
 * context, sometimes from make_zephyr_ctx and the shared partition map, and usually fakes
 * VolatileDeviceDataHelper with FakeItEasy to fix which data is present and whether file steps
 * succeed. Passing cases then check which ProgramInfo and ProgramSecureJournalTag entries land in
 * the list; failing cases check the returned InnerErrorContext and its error code. A fake CLib is
 * registered in DIMgr before each test because xUnit runs the constructor for every test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using FakeItEasy;
using Belrelin.GUI;
using Belrelin.Lib;
using Belrelin.DI;

namespace Belrelin.UnitTest
{
    public class NvsBuilder_UT
    {
        public NvsBuilder_UT()
        {
            DIMgr.register_service_by_instance<CLib>(FakeItEasy.A.Fake<CLib>());
        }

        /// <summary>
        /// Builds a Zephyr context whose partition map has all three keys (start 0x80000, size
        /// 0x4000, erase block 0x1000), with no factory data slot and no device name. Callers set
        /// those fields afterwards to pick the branch under test. A null helper becomes an
        /// unconfigured fake, whose bool methods return false and whose count returns 0.
        /// </summary>
        private ProgramDeviceContext make_zephyr_ctx(VolatileDeviceDataHelper helper = null)
        {
            return new ProgramDeviceContext
            {
                dev_data_type = VolatileDeviceDataType.Zephyr_NVS,
                atm_file_info = new AtmFile
                {
                    is_zephyr = true,
                    partition_map = new Dictionary<string, string>(_std_pmap),
                },
                volatile_dev_data_helper  = helper ?? A.Fake<VolatileDeviceDataHelper>(),
                flash_nvds_method = GetInforMethod.BY_UI,
                is_write_devname = false
            };
        }

        [Fact]
        public void build_bare_metal_does_nothing()
        {
            // Bare-metal NVDS is the only field set; build is expected to leave both the list and
            // the output untouched for this type.
            ProgramDeviceContext        ctx   = new ProgramDeviceContext { dev_data_type = VolatileDeviceDataType.BareMetal_NVDS };
            List<OpenocdInfo>           out_l = new List<OpenocdInfo>();
            NvsBuilderOutput            output = new NvsBuilderOutput();
            NvsBuilder                  target = new NvsBuilder();

            target.build(ctx, out_l, output);

            Assert.Empty(out_l);
            Assert.False(output.is_nvs_added);
        }

        [Fact]
        public void build_zephyr_without_slot_does_nothing()
        {
            // An empty partition map with a null slot is expected to produce nothing and no
            // failure. Compare the partial-map tests below, where a single key present makes build
            // fail.
            var ctx = new ProgramDeviceContext
            {
                dev_data_type             = VolatileDeviceDataType.Zephyr_NVS,
                zephyr_factory_data_slot  = null,
                atm_file_info             = new AtmFile { is_zephyr = true, partition_map = new Dictionary<string, string>() },
                volatile_dev_data_helper  = new VolatileDeviceDataHelper((NLog.ILogger)null),
                flash_nvds_method         = GetInforMethod.BY_UI,
                is_write_devname          = false
            };
            var out_l   = new List<OpenocdInfo>();
            var output  = new NvsBuilderOutput();
            var target  = new NvsBuilder();

            target.build(ctx, out_l, output);

            Assert.Empty(out_l);
            Assert.False(output.is_nvs_added);
        }

        [Fact]
        public void build_zephyr_with_slot_and_partition_map_adds_factory_data()
        {
            // The slot's region start and size (0x80000, 0x4000) equal FACTORY_DATA_START and
            // FACTORY_DATA_SIZE in the map below; the mismatch test shows that a different start
            // is rejected.
            var factory_data_slot = new ProgramInfo
            {
                bin_name          = "FACTORY_DATA",
                write_type        = "Rram",
                bin_addr          = 0x80000,
                region_start      = 0x80000,
                region_size       = 0x4000,
            };

            var partition_map = new Dictionary<string, string>
            {
                ["FACTORY_DATA_START"] = "0x80000",
                ["FACTORY_DATA_SIZE"]  = "0x4000",
                ["ERASE_BLOCK_SIZE"]   = "0x1000",
            };

            var helper = A.Fake<VolatileDeviceDataHelper>();
            // Both file steps report success and the helper reports one prepared item, so every
            // step along the data path succeeds.
            A.CallTo(() => helper.to_nvs_file(A<string>.Ignored, A<uint>.Ignored, A<uint>.Ignored)).Returns(true);
            A.CallTo(() => helper.append_by_nvs_file(A<string>.Ignored, A<uint>.Ignored, A<uint>.Ignored)).Returns(true);
            A.CallTo(() => helper.count_of_prepare_program_data()).Returns(1);

            var ctx = new ProgramDeviceContext
            {
                dev_data_type             = VolatileDeviceDataType.Zephyr_NVS,
                zephyr_factory_data_slot  = factory_data_slot,
                atm_file_info             = new AtmFile { is_zephyr = true, partition_map = partition_map },
                volatile_dev_data_helper  = helper,
                flash_nvds_method         = GetInforMethod.BY_UI,
                is_write_devname          = false
            };
            var out_l   = new List<OpenocdInfo>();
            var output  = new NvsBuilderOutput();
            var target  = new NvsBuilder();

            InnerErrorContext result = target.build(ctx, out_l, output);

            Assert.True(result.is_pass);
            Assert.True(output.is_nvs_added);

            // FACTORY_DATA bin entry using actual slot address
            var info = out_l.OfType<ProgramInfo>().FirstOrDefault(x => x.bin_name == "FACTORY_DATA");
            Assert.Equal("FACTORY_DATA", info.bin_name);
            Assert.Equal((uint)0x80000,  info.bin_addr);

            // lock tag
            Assert.Contains(out_l.OfType<ProgramSecureJournalTag>(), x => x.tag == 0xE0);
        }

        [Fact]
        public void build_zephyr_full_map_no_data_adds_erase_rram()
        {
            // With no prepared data, no device name and no slot, there is nothing to write.
            var helper = A.Fake<VolatileDeviceDataHelper>();
            A.CallTo(() => helper.count_of_prepare_program_data()).Returns(0);

            var ctx     = make_zephyr_ctx(helper);
            var out_l   = new List<OpenocdInfo>();
            var output  = new NvsBuilderOutput();
            var target  = new NvsBuilder();

            InnerErrorContext result = target.build(ctx, out_l, output);

            Assert.True(result.is_pass);

            var infos = out_l.OfType<ProgramInfo>().ToList();
            // Exactly one ProgramInfo is expected: the FACTORY_DATA region with write type
            // EraseRram. is_nvs_added stays false because no NVS image was added.
            Assert.Single(infos);
            Assert.Equal("FACTORY_DATA", infos[0].bin_name);
            Assert.Equal("EraseRram",    infos[0].write_type);
            Assert.False(output.is_nvs_added);
        }

        [Fact]
        public void build_zephyr_gui_data_adds_factory_data_and_lock_tag()
        {
            var helper = A.Fake<VolatileDeviceDataHelper>();
            A.CallTo(() => helper.count_of_prepare_program_data()).Returns(0);
            A.CallTo(() => helper.to_nvs_file(A<string>.Ignored, A<uint>.Ignored, A<uint>.Ignored)).Returns(true);

            var ctx = make_zephyr_ctx(helper);
            // Restates the method make_zephyr_ctx already sets; the device name is what supplies
            // the data here.
            ctx.flash_nvds_method = GetInforMethod.BY_UI;
            ctx.is_write_devname  = true;
            ctx.devname           = "Belrelin";

            var out_l   = new List<OpenocdInfo>();
            var output  = new NvsBuilderOutput();
            var target  = new NvsBuilder();

            target.build(ctx, out_l, output);

            // Even though the prepared-data count is 0, a device name is expected to yield an Rram
            // FACTORY_DATA entry and the 0xE0 journal tag, so the name alone counts as data to
            // write.
            Assert.Contains(out_l.OfType<ProgramInfo>(),            x => x.bin_name == "FACTORY_DATA" && x.write_type == "Rram");
            Assert.Contains(out_l.OfType<ProgramSecureJournalTag>(), x => x.tag == 0xE0);
        }

        [Fact]
        public void build_zephyr_partial_partition_map_returns_failure()
        {
            // The map has FACTORY_DATA_START but no size or erase block key; this incomplete map
            // must fail, unlike the empty map above.
            var ctx = new ProgramDeviceContext
            {
                dev_data_type  = VolatileDeviceDataType.Zephyr_NVS,
                atm_file_info  = new AtmFile
                {
                    is_zephyr     = true,
                    partition_map = new Dictionary<string, string> { ["FACTORY_DATA_START"] = "0x80000" }, // partial
                },
            };
            var out_l  = new List<OpenocdInfo>();
            var output = new NvsBuilderOutput();
            var target = new NvsBuilder();

            InnerErrorContext result = target.build(ctx, out_l, output);

            Assert.False(result.is_pass);
        }

        [Fact]
        public void build_zephyr_atm_slot_is_used_as_data_source()
        {
            var helper = A.Fake<VolatileDeviceDataHelper>();
            // The prepared count is 0, so any written data must come from the slot's bin_file
            // through append_by_nvs_file.
            A.CallTo(() => helper.count_of_prepare_program_data()).Returns(0);
            A.CallTo(() => helper.append_by_nvs_file(A<string>.Ignored, A<uint>.Ignored, A<uint>.Ignored)).Returns(true);
            A.CallTo(() => helper.to_nvs_file(A<string>.Ignored, A<uint>.Ignored, A<uint>.Ignored)).Returns(true);

            var slot = new ProgramInfo
            {
                bin_name     = "FACTORY_DATA",
                write_type   = "Rram",
                bin_addr     = 0x80000,
                region_start = 0x80000,
                region_size  = 0x4000,
                bin_file     = "embedded_fd.bin",
            };

            var ctx  = make_zephyr_ctx(helper);
            ctx.zephyr_factory_data_slot = slot;

            var out_l  = new List<OpenocdInfo>();
            var output = new NvsBuilderOutput();
            var target = new NvsBuilder();

            InnerErrorContext result = target.build(ctx, out_l, output);

            // Passing with is_nvs_added true shows the slot's embedded file is enough to produce
            // an NVS image without other prepared data.
            Assert.True(result.is_pass);
            Assert.True(output.is_nvs_added);
            Assert.Contains(out_l.OfType<ProgramInfo>(),            x => x.bin_name == "FACTORY_DATA" && x.write_type == "Rram");
            Assert.Contains(out_l.OfType<ProgramSecureJournalTag>(), x => x.tag == 0xE0);
        }

        [Fact]
        public void build_zephyr_partial_partition_map_returns_factory_data_info_incomplete()
        {

            // Same single-key map as the earlier partial-map test, this time pinning the specific
            // error code 6 rather than only a failure.
            var ctx = new ProgramDeviceContext
            {
                dev_data_type = VolatileDeviceDataType.Zephyr_NVS,
                atm_file_info = new AtmFile
                {
                    is_zephyr     = true,
                    partition_map = new Dictionary<string, string> { ["FACTORY_DATA_START"] = "0x80000" },
                },
            };
            var out_l  = new List<OpenocdInfo>();
            var output = new NvsBuilderOutput();

            InnerErrorContext result = new NvsBuilder().build(ctx, out_l, output);

            Assert.True(result.is_fail);
            Assert.Equal(6, result.error_code);
        }

        [Fact]
        public void build_zephyr_slot_mismatch_returns_factory_data_slot_mismatch()
        {
            var helper = A.Fake<VolatileDeviceDataHelper>();
            // region_start 0x90000 differs from the map's 0x80000 while the size matches, so only
            // the start address triggers error code 7.
            var slot = new ProgramInfo { bin_name = "FACTORY_DATA", region_start = 0x90000, region_size = 0x4000 };

            var ctx = make_zephyr_ctx(helper);
            ctx.zephyr_factory_data_slot = slot;

            InnerErrorContext result = new NvsBuilder().build(ctx, new List<OpenocdInfo>(), new NvsBuilderOutput());

            Assert.True(result.is_fail);
            Assert.Equal(7, result.error_code);
        }

        [Fact]
        public void build_zephyr_append_nvs_fail_returns_read_inner_nvs_file_fail()
        {
            var helper = A.Fake<VolatileDeviceDataHelper>();
            // The slot matches the map and names a bin_file, so build reaches append_by_nvs_file.
            // Its false return must surface as error code 4.
            A.CallTo(() => helper.append_by_nvs_file(A<string>.Ignored, A<uint>.Ignored, A<uint>.Ignored)).Returns(false);

            var slot = new ProgramInfo
            {
                bin_name = "FACTORY_DATA",
                region_start = 0x80000, region_size = 0x4000, bin_file = "fd.bin"
            };

            var ctx = make_zephyr_ctx(helper);
            ctx.zephyr_factory_data_slot = slot;

            InnerErrorContext result = new NvsBuilder().build(ctx, new List<OpenocdInfo>(), new NvsBuilderOutput());

            Assert.True(result.is_fail);
            Assert.Equal(4, result.error_code);
        }

        [Fact]
        public void build_zephyr_to_nvs_file_fail_returns_gen_nvs_file_fail_error()
        {
            var helper = A.Fake<VolatileDeviceDataHelper>();
            // One prepared item plus a device name means an NVS file is generated; to_nvs_file
            // returning false must surface as error code 5. append_by_nvs_file is never reached
            // here, since no slot is set.
            A.CallTo(() => helper.count_of_prepare_program_data()).Returns(1);
            A.CallTo(() => helper.to_nvs_file(A<string>.Ignored, A<uint>.Ignored, A<uint>.Ignored)).Returns(false);

            var ctx = make_zephyr_ctx(helper);
            ctx.is_write_devname = true;
            ctx.devname          = "Belrelin";

            InnerErrorContext result = new NvsBuilder().build(ctx, new List<OpenocdInfo>(), new NvsBuilderOutput());

            Assert.True(result.is_fail);
            Assert.Equal(5, result.error_code);
        }

        // --- helpers ---
        private static readonly Dictionary<string, string> _std_pmap = new Dictionary<string, string>
        {
            ["FACTORY_DATA_START"] = "0x80000",
            ["FACTORY_DATA_SIZE"]  = "0x4000",
            ["ERASE_BLOCK_SIZE"]   = "0x1000",
        };
    }
}
