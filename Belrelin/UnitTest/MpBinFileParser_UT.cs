/*
 * Checks that the mpbin parser reads the [files] section, resolves image names against the mpbin
 * file's own directory, and parses hex start addresses. It also checks that a missing nvds_start
 * falls back to 0x8e800 and that a missing file is flagged invalid instead of throwing.
 */
using System.IO;
using Belrelin.Lib;
using Xunit;

namespace Belrelin.UnitTest
{
    public class MpBinFileParser_UT
    {
        private string make_mpbin(string dir, string content)
        {
            // Every test writes to the same name in the temp directory, overwriting any earlier
            // file.
            string path = Path.Combine(dir, "test.mpbin");
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void parse_valid_mpbin_returns_correct_paths_and_addresses()
        {
            string tmp = Path.GetTempPath();
            string content = string.Join("\r\n", new[] {
                "[files]",
                "bootloader=boot.bin",
                "bootloader_start=0x10000",
                "app=app.bin",
                "app_start=0x15000",
                "nvds_start=0x8e800"
            });
            string mpbin = make_mpbin(tmp, content);
            MpBinFileParser p = new MpBinFileParser(mpbin);

            Assert.True(p.is_valid);
            // boot.bin is given without a directory and is expected to come back joined onto the
            // mpbin's folder.
            Assert.Equal(Path.Combine(tmp, "boot.bin"), p.bootloader_file);
            Assert.Equal((uint)0x10000, p.bootloader_start);
            Assert.Equal(Path.Combine(tmp, "app.bin"), p.app_file);
            Assert.Equal((uint)0x15000, p.app_start);
            Assert.Equal((uint)0x8e800, p.nvds_start);
        }

        [Fact]
        public void parse_mpbin_without_nvds_start_uses_default_0x8e800()
        {
            string tmp = Path.GetTempPath();
            string content = string.Join("\r\n", new[] {
                "[files]",
                "bootloader=boot.bin",
                "bootloader_start=0x10000",
                "app=app.bin",
                "app_start=0x15000"
            });
            string mpbin = make_mpbin(tmp, content);
            MpBinFileParser p = new MpBinFileParser(mpbin);
            Assert.Equal((uint)0x8e800, p.nvds_start);
        }

        [Fact]
        public void parse_nonexistent_file_is_not_valid()
        {
            // This relative name is expected not to exist in the working directory, so the
            // constructor must leave is_valid false.
            MpBinFileParser p = new MpBinFileParser("not_exist.mpbin");
            Assert.False(p.is_valid);
        }
    }
}
