/*
 * Checks the command that writes a 32K cap value into the cust_cfg tag (189) of a secure journal
 * NVDS file and saves the result to a new file. Each test builds a source file, then links the
 * command to a CliCmd_FILE_SECJRNL_TAG whose parent CliCmd_FILE_SECJRNL holds the source path. It
 * passes the variant word, the new value and a destination path, runs the command, reloads the
 * destination and decodes tag 189. The cases are the ATM33 and ATM34 variants, an 8-byte cust_cfg
 * upgraded to 12 bytes, and a missing tag being created. xUnit builds one instance per test and
 * calls Dispose afterwards, so the temp files are removed per test.
 */
using Belrelin;
using Belrelin.Lib;
using Belrelin.Common;
using System;
using System.IO;
using Xunit;

namespace Belrelin.CLI.Tests
{
    public class CliCmd_FILE_SECJRNL_TAG_SET_32K_CAP_UT : IDisposable
    {
        private string _srcFile;
        private string _dstFile;

        public CliCmd_FILE_SECJRNL_TAG_SET_32K_CAP_UT()
        {
            // GUID names give every test instance its own paths; the files themselves are only
            // created inside the tests.
            _srcFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".nvds");
            _dstFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".nvds");
        }

        public void Dispose()
        {
            // Exists guards are needed because a test that fails early never creates the
            // destination file.
            if (File.Exists(_srcFile)) File.Delete(_srcFile);
            if (File.Exists(_dstFile)) File.Delete(_dstFile);
        }

        [Fact]
        public void Set_32K_CAP_ATM33_Success()
        {
            // Cap and Cap32K are seeded with different values, so the later Cap check shows
            // whether the command kept the field it was not asked to change.
            byte cap = 0x12; // 18
            byte cap32k = 0x05; // 5
            File.WriteAllBytes(_srcFile, CreateParisNvds(cap, cap32k));

            var secCmd = new CliCmd_FILE_SECJRNL();
            // Start index 0: element 0 is the command word and element 1 the source NVDS path.
            secCmd.SetParameter(new string[] { "SECJRNL", _srcFile }, 0);

            var tagCmd = new CliCmd_FILE_SECJRNL_TAG();
            // The command under test reaches the source only through this parent chain: cmd ->
            // tagCmd -> secCmd.
            tagCmd.parent = secCmd;

            var cmd = new CliCmd_FILE_SECJRNL_TAG_SET_32K_CAP();
            cmd.parent = tagCmd;
            // 31 differs from the seeded 5, so reading 31 back proves the value was replaced, not
            // kept.
            var val = (ushort)31; // 0x1F
            // The variant word selects the ATM33 layout, and the value is passed as decimal text,
            // so "31".
            cmd.SetParameter(new string[] { "SET_32K_CAP_ATM33", val.ToString(), _dstFile }, 0);

            var ret = cmd.Run();
            Assert.Equal(CommandStatus.Success, ret.ret);
            Assert.True(File.Exists(_dstFile));

            // Validate output content in 12 bytes
            var outNvds = NVDSFile.LoadSecJrnl(_dstFile, false);
            var tag = outNvds.FindTag((NvdsTags)189, true);
            Assert.Equal(12, tag.Value.Length);
            
            // The 12 bytes decode as paris_cust_cfg; Cap must still read back as 0x12 (18),
            // widened to ushort.
            var cfg = DataConverter.FromBytes<paris_cust_cfg>(tag.Value);
            Assert.Equal(val, cfg.Cap32K);
            Assert.Equal((ushort)cap, cfg.Cap);
        }

        [Fact]
        public void Set_32K_CAP_ATM34_Success()
        {
            byte cap = 0x56; // 86
            byte cap32k = 0x0A; // 10
            // The ATM34 source holds Cap in a separate xtal cal tag (194) and Cap32K in the
            // cust_cfg tag, so only Cap32K is checked after the run.
            File.WriteAllBytes(_srcFile, CreatePerthNvds(cap, cap32k));

            var secCmd = new CliCmd_FILE_SECJRNL();
            secCmd.SetParameter(new string[] { "SECJRNL", _srcFile }, 0);

            var tagCmd = new CliCmd_FILE_SECJRNL_TAG();
            tagCmd.parent = secCmd;

            var cmd = new CliCmd_FILE_SECJRNL_TAG_SET_32K_CAP();
            cmd.parent = tagCmd;
            var val = (ushort)7;
            cmd.SetParameter(new string[] { "SET_32K_CAP_ATM34", val.ToString(), _dstFile }, 0);

            var ret = cmd.Run();
            Assert.Equal(CommandStatus.Success, ret.ret);
            Assert.True(File.Exists(_dstFile));

            var outNvds = NVDSFile.LoadSecJrnl(_dstFile, false);
            var tag = outNvds.FindTag((NvdsTags)189, true);
            
            // The ATM34 variant stores the tag in the perth_cust_cfg layout, not the paris one.
            var cfg = DataConverter.FromBytes<perth_cust_cfg>(tag.Value);
            Assert.Equal(val, cfg.Cap32K);
        }

        private byte[] CreateParisNvds(byte cap, byte cap32k)
        {
            // Setting is_has_pmu_top_pmu2 here starts the source from the longer layout, unlike
            // the upgrade test, which leaves the flag unset.
            var fromBytes = ParisCustCfgHelper.create_new_cust_cfg();
            fromBytes.is_has_pmu_top_pmu2 = true;
            fromBytes.cust_cfg.Cap = cap;
            fromBytes.cust_cfg.Cap32K = cap32k;
            var nvds = new NVDSFile();
            nvds.Tags.Add(new TLV((NvdsTags)189, TLV.NOT_LOCKED_ERASED, fromBytes.cust_cfg_bytes));
            // ToTmpFile serializes to a temp path; the bytes are read back and the temp file
            // deleted, so only _srcFile, which Dispose cleans up, remains.
            var tmp = nvds.ToTmpFile();
            var b = File.ReadAllBytes(tmp);
            File.Delete(tmp);
            return b;
        }

        private byte[] CreatePerthNvds(byte cap, byte cap32k)
        {
            var xtal = Atm34XtalCalHelper.create_new();
            xtal.xtal_cal.Cap = cap;
            var fromBytes = PerthCustCfgHelper.create_new_cust_cfg();
            fromBytes.is_has_pmu_top_pmu2 = true;
            fromBytes.cust_cfg.Cap32K = cap32k;
            var nvds = new NVDSFile();
            // The xtal cal tag is added before the cust_cfg tag, and both are marked
            // NOT_LOCKED_ERASED.
            nvds.Tags.Add(new TLV((NvdsTags)194, TLV.NOT_LOCKED_ERASED, xtal.bytes));
            nvds.Tags.Add(new TLV((NvdsTags)189, TLV.NOT_LOCKED_ERASED, fromBytes.cust_cfg_bytes));
            var tmp = nvds.ToTmpFile();
            var b = File.ReadAllBytes(tmp);
            File.Delete(tmp);
            return b;
        }

        /// <summary>
        /// Verifies that the 32k cap command turns an 8-byte cust_cfg (layout without pmu2)
        /// into the 12-byte layout and keeps the original Cap.
        /// </summary>
        [Fact]
        public void Set_32K_CAP_ATM33_upgrades_8byte_to_12byte()
        {
            byte cap = 0x33;
            var cfg = ParisCustCfgHelper.create_new_cust_cfg();
            // Leaving is_has_pmu_top_pmu2 unset is what produces the 8-byte cust_cfg that the
            // command has to widen.
            cfg.cust_cfg.Cap = cap; // Only write Cap; 8-byte legacy layout
            var nvds = new NVDSFile();
            nvds.Tags.Add(new TLV((NvdsTags)189, TLV.NOT_LOCKED_ERASED, cfg.cust_cfg_bytes));
            var tmp = nvds.ToTmpFile();
            File.Copy(tmp, _srcFile, true);
            File.Delete(tmp);

            var secCmd = new CliCmd_FILE_SECJRNL();
            secCmd.SetParameter(new string[] { "SECJRNL", _srcFile }, 0);
            var tagCmd = new CliCmd_FILE_SECJRNL_TAG();
            tagCmd.parent = secCmd;

            var cmd = new CliCmd_FILE_SECJRNL_TAG_SET_32K_CAP();
            cmd.parent = tagCmd;
            // 0x0E (14) is written on top of an 8-byte layout, so the result must grow to 12 bytes
            // while Cap 0x33 survives.
            var val = (ushort)0x0E; // 14
            cmd.SetParameter(new string[] { "SET_32K_CAP_ATM33", val.ToString(), _dstFile }, 0);

            var ret = cmd.Run();
            Assert.Equal(CommandStatus.Success, ret.ret);

            var outNvds = NVDSFile.LoadSecJrnl(_dstFile, false);
            var tag = outNvds.FindTag((NvdsTags)189, true);
            // Must be 12 bytes now (pmu2 added)
            Assert.Equal(12, tag.Value.Length);
            var outCfg = DataConverter.FromBytes<paris_cust_cfg>(tag.Value);
            Assert.Equal(val, outCfg.Cap32K);
            // Original Cap from the file should survive
            Assert.Equal((ushort)cap, outCfg.Cap);
        }

        /// <summary>
        /// Verifies that set_32k_cap creates a cust_cfg tag when none exists in the secjrnl file.
        /// </summary>
        [Fact]
        public void Set_32K_CAP_ATM33_creates_cust_cfg_when_tag_missing()
        {
            // Create NVDS without a cust_cfg tag
            var nvds = new NVDSFile();
            // An NVDSFile with no tags, so the command must create tag 189 from nothing, at the
            // full 12-byte length.
            var tmp = nvds.ToTmpFile();
            File.Copy(tmp, _srcFile, true);
            File.Delete(tmp);

            var secCmd = new CliCmd_FILE_SECJRNL();
            secCmd.SetParameter(new string[] { "SECJRNL", _srcFile }, 0);

            var tagCmd = new CliCmd_FILE_SECJRNL_TAG();
            tagCmd.parent = secCmd;

            var cmd = new CliCmd_FILE_SECJRNL_TAG_SET_32K_CAP();
            cmd.parent = tagCmd;
            var val = (ushort)5;
            cmd.SetParameter(new string[] { "SET_32K_CAP_ATM33", val.ToString(), _dstFile }, 0);

            var ret = cmd.Run();
            Assert.Equal(CommandStatus.Success, ret.ret);

            var outNvds = NVDSFile.LoadSecJrnl(_dstFile, false);
            var tag = outNvds.FindTag((NvdsTags)189, true);
            // NotNull comes first so that a missing tag fails clearly instead of throwing on
            // tag.Value.
            Assert.NotNull(tag);
            Assert.Equal(12, tag.Value.Length);

            var cfg = DataConverter.FromBytes<paris_cust_cfg>(tag.Value);
            Assert.Equal(val, cfg.Cap32K);
        }
    }
}
