/*
 * Checks how the length of the ATM34 cust_cfg tag (189) in the output depends on the optional
 * arguments of the set-cust-cfg command. The constructor creates a zero-filled 48-byte LNA file
 * and an empty NVDS source. SetupCmd links the parent chain and builds the argument list. Each
 * test appends its optional values, with the destination path last, runs the command, reloads the
 * output and checks the byte length or decoded fields. The asserted lengths are 52 with no
 * optional values, 54 with pbrOffMax, 56 with pbrOffMax and the RTT offset, and 60 with cap32k.
 */
using Belrelin;
using Belrelin.Common;
using Belrelin.Lib;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Belrelin.CLI.Tests
{
    public class CliCmd_FILE_SECJRNL_TAG_SET_CUST_CFG_UT : IDisposable
    {
        private string _srcFile;
        private string _dstFile;
        private string _lnaFile;

        public CliCmd_FILE_SECJRNL_TAG_SET_CUST_CFG_UT()
        {
            _srcFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".nvds");
            _dstFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".nvds");
            _lnaFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".bin");

            // Create 48-byte PBR_CFG LNA file
            File.WriteAllBytes(_lnaFile, new byte[48]);

            // Create minimal NVDS input file
            var nvds = new NVDSFile();
            // The empty source is written through a temp file and copied, so _srcFile is the only
            // copy left for Dispose to delete.
            var srcTmp = nvds.ToTmpFile();
            File.Copy(srcTmp, _srcFile, true);
            File.Delete(srcTmp);
        }

        public void Dispose()
        {
            if (File.Exists(_srcFile)) File.Delete(_srcFile);
            if (File.Exists(_dstFile)) File.Delete(_dstFile);
            if (File.Exists(_lnaFile)) File.Delete(_lnaFile);
        }

        private void SetupCmd(CliCmd_FILE_SECJRNL_TAG_SET_CUST_CFG cmd, string[] extraParams)
        {
            // parent chain: cmd -> secTagCmd -> secCmd
            var secCmd = new CliCmd_FILE_SECJRNL();
            secCmd.SetParameter(new string[] { "SECJRNL", _srcFile }, 0);

            var secTagCmd = new CliCmd_FILE_SECJRNL_TAG();
            secTagCmd.parent = secCmd;

            cmd.parent = secTagCmd;

            // Build complete parameter list including required params
            var paramList = new List<string> { "X", "X", "X", "X", "SET_CUST_CFG_ATM34", _lnaFile };
            paramList.AddRange(extraParams);
            var allParams = paramList.ToArray();
            cmd.SetParameter(allParams, 4);
        }

        [Fact]
        public void minimum_params_only_returns_52_bytes()
        {
            var cmd = new CliCmd_FILE_SECJRNL_TAG_SET_CUST_CFG();
            // Only the destination is given, so every optional field is left out and the tag stays
            // at the 52-byte minimum.
            SetupCmd(cmd, new string[] { _dstFile });

            var ret = cmd.Run();
            Assert.Equal(CommandStatus.Success, ret.ret);

            var outFile = NVDSFile.LoadSecJrnl(_dstFile, false);
            var tag = outFile.FindTag((NvdsTags)189, true);
            Assert.Equal(52, tag.Value.Length);
        }

        [Fact]
        public void with_cap32k_returns_60_bytes()
        {
            var cmd = new CliCmd_FILE_SECJRNL_TAG_SET_CUST_CFG();
            // Pass cap32k = 0x10
            SetupCmd(cmd, new string[] { "0x10", _dstFile });

            var ret = cmd.Run();
            Assert.Equal(CommandStatus.Success, ret.ret);

            var outFile = NVDSFile.LoadSecJrnl(_dstFile, false);
            var tag = outFile.FindTag((NvdsTags)189, true);
            Assert.Equal(60, tag.Value.Length);

            var outCfg = DataConverter.FromBytes<perth_cust_cfg>(tag.Value);
            Assert.Equal(0x10, (int)outCfg.Cap32K);
        }

        [Fact]
        public void with_pbr_offset_only_returns_54_bytes()
        {
            var cmd = new CliCmd_FILE_SECJRNL_TAG_SET_CUST_CFG();
            // Pass cap32k = -1, btLpOffset = -1, pbrOffMax = 100 (0x64), dbgRttAdjustmentOffMax = -1
            SetupCmd(cmd, new string[] { "-1", "-1", "100", "-1", _dstFile });

            var ret = cmd.Run();
            Assert.Equal(CommandStatus.Success, ret.ret);

            var outFile = NVDSFile.LoadSecJrnl(_dstFile, false);
            var tag = outFile.FindTag((NvdsTags)189, true);
            Assert.Equal(54, tag.Value.Length);
        }

        [Fact]
        public void with_pbr_and_rtt_offset_returns_56_bytes()
        {
            var cmd = new CliCmd_FILE_SECJRNL_TAG_SET_CUST_CFG();
            // Pass cap32k = -1, btLpOffset = -1, pbrOffMax = 100, dbgRttAdjustmentOffMax = 200 (0xC8)
            SetupCmd(cmd, new string[] { "-1", "-1", "100", "200", _dstFile });

            var ret = cmd.Run();
            Assert.Equal(CommandStatus.Success, ret.ret);

            var outFile = NVDSFile.LoadSecJrnl(_dstFile, false);
            var tag = outFile.FindTag((NvdsTags)189, true);
            Assert.Equal(56, tag.Value.Length);
        }

        [Fact]
        public void skip_cap32k_with_minus1_does_not_write_pmu_top_pmu2()
        {
            var cmd = new CliCmd_FILE_SECJRNL_TAG_SET_CUST_CFG();
            // Pass cap32k = -1, but subsequent tags are provided. PMU_TOP_PMU2 should stay 0.
            SetupCmd(cmd, new string[] { "-1", "-1", "100", "200", _dstFile });

            var ret = cmd.Run();
            Assert.Equal(CommandStatus.Success, ret.ret);

            var outFile = NVDSFile.LoadSecJrnl(_dstFile, false);
            var tag = outFile.FindTag((NvdsTags)189, true);
            Assert.Equal(56, tag.Value.Length);
            var outCfg = DataConverter.FromBytes<perth_cust_cfg>(tag.Value);
            // 0u matches the unsigned type of PMU_TOP_PMU2, so Assert.Equal compares like types.
            Assert.Equal(0u, outCfg.PMU_TOP_PMU2);
        }
    }
}
