/*
 * Checks when NvdsBuilder.build turns the pending NVDSFile into an "NVDS" ProgramInfo backed by a
 * file on disk, and when it adds nothing. The positive cases use a bare-metal context with an
 * explicit slot, a context with no slot but nvds_start/nvds_size, and the Paris_B0 ROM version.
 * The negative cases are a missing slot with no region, a Zephyr data type, and an empty pending
 * file. The last test writes, reloads, overwrites and reloads an NVDSFile to check that a shorter
 * value replaces a longer one. Each test gets a newly faked CLib registered in DIMgr by the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belrelin;
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.GUI;
using Belrelin.Lib;
using FakeItEasy;
using Xunit;

namespace Belrelin.UnitTest
{
    public class NvdsBuilder_UT
    {
        public NvdsBuilder_UT()
        {
            // xUnit constructs this class again for each test, so a fresh fake replaces the
            // previous registration before each build call.
            var clib = A.Fake<CLib>();
            DIMgr.register_service_by_instance<CLib>(clib);
        }

        [Fact]
        public void build_bare_metal_adds_nvds_program_info_with_slot_addr()
        {
            // Arrange
            var nvdsFile = new NVDSFile();
            // DEVNAME tag with the four ASCII bytes "Test"; the 6 is passed through exactly as
            // given.
            var cdc = new TLV(NvdsTags.DEVNAME, 6, new byte[] { (byte)'T', (byte)'e', (byte)'s', (byte)'t' });
            // Writing one tag makes nvds_pending_burn non-empty, which the empty-file test further
            // down shows is needed for anything to be emitted.
            nvdsFile.OverwriteTag(cdc);

            // bin_addr equals region_start and region_size is 0x1000 (4096 bytes); the assertions
            // below check the address and compare the file size against this size.
            var slot = new ProgramInfo
            {
                bin_name = "NVDS",
                write_type = "Rram",
                bin_addr = 0x8E000,
                region_start = 0x8E000,
                region_size = 0x1000
            };

            // Prepare context for bare_metal
            var context = new ProgramDeviceContext
            {
                dev_data_type = VolatileDeviceDataType.BareMetal_NVDS,
                bare_metal_nvds_slot = slot,         // explicit BMA slot
                nvds_pending_burn = nvdsFile,        // associate with a fake nvds NvdsFile structure
                rom_version = ROM_VERSION.Perth,
                is_write_devname = false,
                flash_nvds_method = GetInforMethod.DISABLE
            };

            // infos starts empty, so infos[0] can only be the entry build added.
            var infos = new List<OpenocdInfo>();
            var outputInfo = new NvdsBuilderOutput();
            var builder = new NvdsBuilder();

            // Act
            var error = builder.build(context, infos, output: outputInfo);

            // Assert
            Assert.True(error.is_pass);
            Assert.True(outputInfo.is_nvds_added);

            // Exactly one entry is expected, and its address comes from the slot (0x8E000).
            Assert.Single(infos);
            var firstInfo = (ProgramInfo)infos[0];
            Assert.Equal("NVDS", firstInfo.bin_name);
            Assert.Equal((uint)0x8E000, firstInfo.bin_addr);

            // bin_file must name a real file that build wrote out, not just a path string.
            Assert.True(File.Exists(firstInfo.bin_file));
            long actualSize = new FileInfo(firstInfo.bin_file).Length;
            // The file must be at least 0x1000 bytes, the same as the slot's region_size, even
            // though the data holds only one four-byte tag.
            Assert.True(actualSize >= 0x1000, $"Perth NVDS file must be >= 0x1000 bytes, but got {actualSize}.");
        }

        [Fact]
        public void build_without_nvds_slot_adds_nothing()
        {
            // Initialize context (no slot, no pending burn)
            var context = new ProgramDeviceContext
            {
                dev_data_type = VolatileDeviceDataType.BareMetal_NVDS
            };
            // Both the slot and the region fields (nvds_start/nvds_size left at defaults) are
            // absent here, and the pending file has no tags; the test expects a pass with nothing
            // added.
            context.bare_metal_nvds_slot = null;
            context.nvds_pending_burn = new NVDSFile();

            var infos = new List<OpenocdInfo>();
            var outputInfo = new NvdsBuilderOutput();
            var builder = new NvdsBuilder();

            var error = builder.build(context, infos, output: outputInfo);

            Assert.True(error.is_pass);
            Assert.False(outputInfo.is_nvds_added);
            Assert.Empty(infos);
        }

        [Fact]
        public void build_zephyr_does_nothing()
        {
            // Only dev_data_type is set, to Zephyr_NVS; the error returned by build is not
            // checked, only that nothing was added.
            var context = new ProgramDeviceContext
            {
                dev_data_type = VolatileDeviceDataType.Zephyr_NVS // Not OPENOCD
            };

            var infos = new List<OpenocdInfo>();
            var outputInfo = new NvdsBuilderOutput();
            var builder = new NvdsBuilder();

            builder.build(context, infos, output: outputInfo);

            Assert.Empty(infos);
            Assert.False(outputInfo.is_nvds_added);
        }

        [Fact]
        public void build_skips_nvds_when_pending_burn_is_empty()
        {
            // Arrange: slot exists (bare metal has an NVDS region) but nvds_pending_burn is empty.
            var slot = new ProgramInfo
            {
                bin_name = "NVDS",
                write_type = "Rram",
                bin_addr = 0x8E000,
                region_start = 0x8E000,
                region_size = 0x1000
            };

            // The slot is valid but the pending NVDSFile is new and empty; the test expects no
            // NVDS entry to be produced.
            var context = new ProgramDeviceContext
            {
                dev_data_type = VolatileDeviceDataType.BareMetal_NVDS,
                bare_metal_nvds_slot = slot,
                nvds_pending_burn = new NVDSFile(),
                rom_version = ROM_VERSION.Perth
            };

            var infos = new List<OpenocdInfo>();
            var outputInfo = new NvdsBuilderOutput();
            var builder = new NvdsBuilder();

            builder.build(context, infos, output: outputInfo);

            // Assert: NVDS burn was skipped — no NVDS ProgramInfo in output.
            Assert.Empty(infos.OfType<ProgramInfo>().Where(x => x.bin_name == "NVDS"));
            // The check above only filters NVDS ProgramInfo entries, so an unrelated entry in
            // infos would not fail it; is_nvds_added must still be false.
            Assert.False(outputInfo.is_nvds_added);
        }

        [Fact]
        public void build_nvds_only_no_fw_emits_rram_nvds_info()
        {
            // Arrange
            var nvdsFile = new NVDSFile();
            var cdc = new TLV(NvdsTags.DEVNAME, 6, new byte[] { (byte)'T', (byte)'e', (byte)'s', (byte)'t' });
            nvdsFile.OverwriteTag(cdc);

            // With no slot and no firmware path, the region comes from nvds_start/nvds_size:
            // 0x78000 and 0x8000 should become bin_addr, region_start and region_size of the
            // emitted entry.
            var context = new ProgramDeviceContext
            {
                dev_data_type = VolatileDeviceDataType.BareMetal_NVDS,
                bare_metal_nvds_slot = null,
                fw_file_path = "",
                nvds_pending_burn = nvdsFile,
                nvds_start = 0x78000, // Region start address of NVDS region
                nvds_size = 0x8000,   // Region size of NVDS region
                rom_version = ROM_VERSION.Perth
            };

            var infos = new List<OpenocdInfo>();
            var outputInfo = new NvdsBuilderOutput();
            var builder = new NvdsBuilder();

            // Act
            var error = builder.build(context, infos, output: outputInfo);

            // Assert
            Assert.True(error.is_pass);
            Assert.True(outputInfo.is_nvds_added);
            
            // Should add exactly one ProgramInfo indicating NVDS burn
            var nvdsInfos = infos.OfType<ProgramInfo>().Where(x => x.bin_name == "NVDS").ToList();
            Assert.Single(nvdsInfos);
            
            var nvdsInfo = nvdsInfos[0];
            Assert.Equal((uint)0x78000, nvdsInfo.bin_addr);
            Assert.Equal((uint)0x78000, nvdsInfo.region_start);
            Assert.Equal((uint)0x8000,  nvdsInfo.region_size);
            // write_type is expected to be "Rram" even though no slot supplied one.
            Assert.Equal("Rram", nvdsInfo.write_type);
            Assert.True(File.Exists(nvdsInfo.bin_file));
        }

        [Fact]
        public void build_paris_b0_applies_0x1000_offset_to_nvds_file()
        {
            // Arrange
            var nvdsFile = new NVDSFile();
            var cdc = new TLV(NvdsTags.DEVNAME, 6, new byte[] { (byte)'T', (byte)'e', (byte)'s', (byte)'t' });
            nvdsFile.OverwriteTag(cdc);

            var slot = new ProgramInfo
            {
                bin_name = "NVDS",
                write_type = "Rram",
                bin_addr = 0x8E000,
                region_start = 0x8E000,
                region_size = 0x1000
            };

            // Same slot and tag as the Perth test; only rom_version differs, set to Paris_B0.
            var context = new ProgramDeviceContext
            {
                dev_data_type = VolatileDeviceDataType.BareMetal_NVDS,
                bare_metal_nvds_slot = slot,
                nvds_pending_burn = nvdsFile,
                rom_version = ROM_VERSION.Paris_B0
            };

            var infos = new List<OpenocdInfo>();
            var outputInfo = new NvdsBuilderOutput();
            var builder = new NvdsBuilder();

            // Act
            var error = builder.build(context, infos, output: outputInfo);

            // Assert
            Assert.True(error.is_pass);
            Assert.True(outputInfo.is_nvds_added);

            // Casts the first entry without a count check; this relies on build having added the
            // NVDS entry first.
            var firstInfo = (ProgramInfo)infos[0];
            
            long actualSize = new FileInfo(firstInfo.bin_file).Length;
            // Only a lower bound of 0x1000 bytes is checked; the offset named in the test title is
            // not inspected byte by byte.
            Assert.True(actualSize >= 0x1000, $"Paris_B0 NVDS file must be >= 0x1000 bytes due to offset " +
                $"padding, but got {actualSize} bytes.");
        }

        [Fact]
        public void overwriting_a_tag_stored_with_a_two_byte_length_by_a_short_value_reloads_the_new_value()
        {
            // Starts from a blank flash/RRAM NVDS file and stores a 200-byte DEVNAME value, which
            // the test name ties to a two-byte length field.
            var first = NVDSFile.get_blank_flash_rram_nvds_file();
            first.OverwriteTag(new TLV(NvdsTags.DEVNAME, 6, Enumerable.Repeat((byte)'A', 200).ToArray()));
            // ToTmpFile followed by load makes the next overwrite act on a file parsed from disk,
            // not on the in-memory object.
            var loaded = NVDSFile.load_flash_rram_nvds_file(first.ToTmpFile());

            // OverwriteTag returns a bool; the replacement is a single byte, far shorter than the
            // stored 200.
            Assert.True(loaded.OverwriteTag(new TLV(NvdsTags.DEVNAME, 6, new byte[] { (byte)'B' })));
            // A second write-and-load round trip checks the bytes that were actually written, not
            // the edited object.
            var reloaded = NVDSFile.load_flash_rram_nvds_file(loaded.ToTmpFile());

            Assert.True(reloaded.is_valid);
            // The value must be exactly one 'B', with no 'A' bytes left over from the longer
            // record.
            Assert.Equal(new byte[] { (byte)'B' }, reloaded.FindTag(NvdsTags.DEVNAME).Value);
        }
    }
}
