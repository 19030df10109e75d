/*
 * These tests drive the command-line tool through a JobRunner, one command per run or a whole
 * session fed on standard input through the "CLI" command. Each test checks the exit code, the
 * captured output, the files the tool writes, and the device state kept in the board's ini.
 * Settings carry over between runs, so the chip type set first decides how later commands act on
 * the device. Between runs, set_dut changes a measured value on the board so that the same command
 * fails the next time.
 */
using Belrelin.Common;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Belrelin.Test.Jobs
{
    /// <summary>
    /// The CLI jobs A-F, each run as a user runs them (`mono MPTool.exe ...`, exit code 1 =
    /// success) against the board stand-in; each test gets its own program copy and board state
    /// (one class each, so that they run side by side).
    /// </summary>
    public abstract class CliJob : IDisposable
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so every test gets a fresh runner and
        /// never shares board state with another test.
        /// </summary>
        protected readonly JobRunner mp = new JobRunner();

        /// <summary>
        /// xUnit calls Dispose after each test, which hands cleanup of the runner's program copy
        /// and board state to JobRunner.
        /// </summary>
        public void Dispose() => mp.Dispose();
    }

    public class CliJobA_UT : CliJob
    {
        [Fact]
        public void A_chip_type_is_saved_and_set_on_the_dut_by_the_next_run()
        {
            // The lower-case name is accepted, and the chip type is stored as its ROM version in
            // the saved global settings file.
            Assert.Equal(1, mp.run("GLOBAL CHIP_TYPE atm2"));
            Assert.Contains("<rom_version>Sydney2_3</rom_version>", File.ReadAllText(Path.Combine(mp.app_dir, "xml_setting", "CliGlobalValue.xml")));

            Assert.Equal(1, mp.run("APT 1 DUT VERSION"));
            // The next run reads the saved setting and writes the enum's numeric value into the
            // device ini. The trailing "\n" makes the check match the whole value, not just a
            // prefix of a longer number.
            Assert.Contains("rom_version=" + (int)ROM_VERSION.Sydney2_3 + "\n", mp.dut_ini(1));

            // An unknown chip type fails with InvalidParameter, and the saved file still holds the
            // earlier Sydney2_3 value.
            Assert.NotEqual(1, mp.run("GLOBAL CHIP_TYPE atm9"));
            Assert.Contains("InvalidParameter", mp.output);
            Assert.Contains("<rom_version>Sydney2_3</rom_version>", File.ReadAllText(Path.Combine(mp.app_dir, "xml_setting", "CliGlobalValue.xml")));
        }

        [Fact]
        public void A5_log_finished_for_one_device_leaves_another_devices_failed_log_to_be_found()
        {
            Assert.Equal(1, mp.run("GLOBAL CHIP_TYPE Atm34"));
            foreach (int dev in new[] { 0, 1 })
            {
                // The first check passes against the board's default receive count. Once
                // wurx_count is set to 10, below both limits of 50, the same command fails, so
                // both devices end up with a failed result.
                Assert.Equal(1, mp.run($"APT {dev} DUT TEST WURX CHECK_RX_COUNT 50 50"));
                mp.set_dut(dev, "wurx_count", "10");
                Assert.NotEqual(1, mp.run($"APT {dev} DUT TEST WURX CHECK_RX_COUNT 50 50"));
            }

            // This closes the log of device 0 only. Device 1's failed result must survive both the
            // pause and another run on device 0.
            Assert.Equal(1, mp.run("LOG FINISHED 0"));
            System.Threading.Thread.Sleep(1100);
            Assert.Equal(1, mp.run("APT 0 POWER_ON"));
            Assert.Equal(1, mp.run("LOG FINISHED 1"));

            var logs = Directory.GetFiles(Path.Combine(mp.app_dir, "logs", "xml")).Select(Path.GetFileName).ToArray();
            Assert.Contains(logs, f => f.StartsWith("(0000)_CLI_") && f.EndsWith("_failed.xml"));
            // Both devices must end with a file named with their four-digit device number and the
            // _failed suffix.
            Assert.Contains(logs, f => f.StartsWith("(0001)_CLI_") && f.EndsWith("_failed.xml"));
        }

        [Fact]
        public void A5_log_finished_for_all_leaves_the_time_of_a_device_still_running()
        {
            Assert.Equal(1, mp.run("GLOBAL CHIP_TYPE Atm34"));
            System.Threading.Thread.Sleep(1100);
            Assert.Equal(1, mp.run("APT 1 DUT TEST WURX CHECK_RX_COUNT 50 50"));
            mp.set_dut(1, "wurx_count", "10");
            Assert.NotEqual(1, mp.run("APT 1 DUT TEST WURX CHECK_RX_COUNT 50 50"));

            // With no device number, LOG FINISHED applies to all devices. The later LOG FINISHED 1
            // must still produce device 1's failed log.
            Assert.Equal(1, mp.run("LOG FINISHED"));
            System.Threading.Thread.Sleep(1100);
            Assert.Equal(1, mp.run("APT 0 POWER_ON"));
            Assert.Equal(1, mp.run("LOG FINISHED 1"));

            var logs = Directory.GetFiles(Path.Combine(mp.app_dir, "logs", "xml")).Select(Path.GetFileName).ToArray();
            Assert.Contains(logs, f => f.StartsWith("(0001)_CLI_") && f.EndsWith("_failed.xml"));
        }
    }

    public class CliJobB_UT : CliJob
    {
        [Fact]
        public void B_disc_lists_the_boards_and_power_on_off_switches_the_dut()
        {
            // boards.txt lists device IDs 3 and 5, separated by a space. For DISC the test expects
            // exit code 3, not the usual 1.
            File.WriteAllText(Path.Combine(mp.board_dir, "boards.txt"), "3 5\n");
            Assert.Equal(3, mp.run("APT DISC"));
            Assert.Contains("Board DevID: 3.", mp.output);
            Assert.Contains("Board DevID: 5.", mp.output);

            Assert.Equal(1, mp.run("APT 5 POWER_ON"));
            // POWER_ON and POWER_OFF show up as power=1 and power=0 in the device ini.
            Assert.Contains("power=1\n", mp.dut_ini(5));
            Assert.Equal(1, mp.run("APT 5 POWER_OFF"));
            Assert.Contains("power=0\n", mp.dut_ini(5));
        }
    }

    public class CliJobC_UT : CliJob
    {
        [Fact]
        public void C_rf_test_results_follow_the_measured_values()
        {
            Assert.Equal(1, mp.run("GLOBAL CHIP_TYPE Atm34"));
            Assert.Equal(1, mp.run("APT 1 DUT TEST WURX CHECK_RX_COUNT 50 50"));
            mp.set_dut(1, "wurx_count", "10");
            Assert.NotEqual(1, mp.run("APT 1 DUT TEST WURX CHECK_RX_COUNT 50 50"));

            // The advertising test passes while the board reports a working RF link and fails once
            // rf_link_ok is set to 0.
            Assert.Equal(1, mp.run("APT 1 MP TEST ADV 00:11:22:33:44:55"));
            mp.set_dut(1, "rf_link_ok", "0");
            Assert.NotEqual(1, mp.run("APT 1 MP TEST ADV 00:11:22:33:44:55"));
        }
    }

    public class CliJobD_UT : CliJob
    {
        [Fact]
        public void D_programmed_bytes_dump_back_erase_gives_ff_and_otp_set_sets_the_bits()
        {
            // The byte is i*7+1 mod 256, for example i=37 gives 260, which is 4. Since 7 is odd,
            // all 256 values are distinct, so a shifted read-back cannot match by chance.
            var data = Enumerable.Range(0, 256).Select(i => (byte)(i * 7 + 1)).ToArray();
            File.WriteAllBytes(mp.file("in.bin"), data);
            // Each dump reads 0x100 (256) bytes, which is exactly the length of in.bin, from the
            // start of the region that was just programmed.
            string[] cmds =
            {
                "GLOBAL CHIP_TYPE Atm34",
                $"APT 1 DUT FLASH BIN {mp.file("in.bin")} 0x10000 0x1000",
                $"APT 1 DUT FLASH DUMP BIN {mp.file("f1.bin")} 0x10000 0x100",
                "APT 1 DUT FLASH CHIP_ERASE",
                $"APT 1 DUT FLASH DUMP BIN {mp.file("f2.bin")} 0x10000 0x100",
                $"APT 1 DUT RRAM BIN {mp.file("in.bin")} 0x20000 0x1000",
                $"APT 1 DUT RRAM DUMP BIN {mp.file("r1.bin")} 0x20000 0x100",
                "APT 1 DUT RRAM ERASE 0x20000 0x1000",
                $"APT 1 DUT RRAM DUMP BIN {mp.file("r2.bin")} 0x20000 0x100",
                "APT 1 DUT OTP_SET 3 5",
                "EXIT",
            };
            // The session's exit code is not checked. Success is judged by the absence of "Fail"
            // in the output and by the dumped files.
            mp.run("CLI", string.Join("\n", cmds) + "\n");

            Assert.DoesNotContain("Fail", mp.output);
            Assert.Equal(data, File.ReadAllBytes(mp.file("f1.bin")));
            Assert.All(File.ReadAllBytes(mp.file("f2.bin")), b => Assert.Equal(0xFF, b));
            Assert.Equal(data, File.ReadAllBytes(mp.file("r1.bin")));
            Assert.All(File.ReadAllBytes(mp.file("r2.bin")), b => Assert.Equal(0xFF, b));
            // OTP_SET 3 5 sets bits 3 and 5: 8 + 32 = 40, which is 0x28.
            Assert.Contains("hw_otp=0x28\n", mp.dut_ini(1));
        }
    }

    public class CliJobD1_UT : CliJob
    {
        [Fact]
        public void D1_flash_fw_programs_an_atm_of_the_dut_chip_and_refuses_one_of_another()
        {
            var app = Enumerable.Range(0, 512).Select(i => (byte)(i % 253)).ToArray();
            File.WriteAllBytes(mp.file("app.bin"), app);
            // {0} is the atm name. The two files differ only in the chip prefix of that name, and
            // file=app.bin names the bin written just above.
            string atm = "[atm]\nname={0}\nsdk_ver=5.0.0\n[bin APP]\nfile=app.bin\nbin_addr=0x40000\nregion_start=0x40000\nregion_size=0x1000\nwrite_type=Flash\n";
            File.WriteAllText(mp.file("atm33.atm"), string.Format(atm, "ATM33xx-5_app"));
            File.WriteAllText(mp.file("atm34.atm"), string.Format(atm, "ATM34xx-5_app"));
            Assert.Equal(1, mp.run("GLOBAL CHIP_TYPE Atm34"));

            Assert.NotEqual(1, mp.run($"APT 1 DUT FLASH FW {mp.file("atm33.atm")}"));
            Assert.Contains("Chip type is different", mp.output);
            // After the refusal, the 0x200 (512) bytes at the app address still read all 0xFF, so
            // nothing was written.
            Assert.Equal(1, mp.run($"APT 1 DUT FLASH DUMP BIN {mp.file("out.bin")} 0x40000 0x200"));
            Assert.All(File.ReadAllBytes(mp.file("out.bin")), b => Assert.Equal(0xFF, b));

            Assert.Equal(1, mp.run($"APT 1 DUT FLASH FW {mp.file("atm34.atm")}"));
            Assert.Equal(1, mp.run($"APT 1 DUT FLASH DUMP BIN {mp.file("out.bin")} 0x40000 0x200"));
            // With the matching chip prefix, the same dump returns the 512 app bytes.
            Assert.Equal(app, File.ReadAllBytes(mp.file("out.bin")));
        }

        [Fact]
        public void D_a_command_missing_its_file_or_given_a_count_that_is_no_number_is_refused_and_the_session_goes_on()
        {
            // Each command in the session is malformed in a different way, and each must print its
            // own message.
            File.WriteAllBytes(mp.file("fw.elf"), new byte[64]);
            string[] cmds =
            {
                "APT 1 DUT FLASH DUMP BIN",
                $"APT 1 DUT FLASH BOTH {mp.file("fw.elf")}",
                "APT 1 DUT PV_GET abc",
                "APT 1 DUT PV_GET 70000",
                "APT",
                "EXIT",
            };
            // Exit code 0 here is the session ending on EXIT, which shows the errors above did not
            // stop it.
            Assert.Equal(0, mp.run("CLI", string.Join("\n", cmds) + "\n"));

            Assert.Contains("DUMP BIN <bin file> (<addr>) (<size>) parameter missing", mp.output);
            Assert.Contains("<elf file> or <atm file> or <nvds file> missing.", mp.output);
            Assert.Contains("param 4 is not test times", mp.output);
            Assert.Contains("The test times must be set between 500~65535", mp.output);
            // A bare APT is reported as InvalidParameter, followed by the command line. \r?\n
            // accepts either line ending.
            Assert.Matches(@"InvalidParameter:\r?\nAPT\r?\n", mp.output);
        }
    }

    public class CliJobD2_UT : CliJob
    {
        [Fact]
        public void D2_flash_both_with_an_elf_writes_the_firmware_and_the_nvds_at_their_addresses()
        {
            var fw = Enumerable.Range(0, 512).Select(i => (byte)(i % 249)).ToArray();
            var nvds = Enumerable.Range(0, 64).Select(i => (byte)(i * 3 + 5)).ToArray();
            File.WriteAllBytes(mp.file("fw.elf"), fw);
            File.WriteAllBytes(mp.file("nvds.bin"), nvds);
            Assert.Equal(1, mp.run("GLOBAL CHIP_TYPE Atm34"));

            // The address arguments come in pairs after the two files. The first pair places the
            // firmware at 0x10000 and the second places the NVDS at 0x30000.
            Assert.Equal(1, mp.run($"APT 1 DUT FLASH BOTH {mp.file("fw.elf")} {mp.file("nvds.bin")} 0x10000 0x1000 0x30000 0x1000"));
            Assert.Equal(1, mp.run($"APT 1 DUT FLASH DUMP BIN {mp.file("fw_out.bin")} 0x10000 0x200"));
            // The elf's raw bytes read back unchanged. The dump sizes 0x200 and 0x40 match the 512
            // and 64 bytes written.
            Assert.Equal(fw, File.ReadAllBytes(mp.file("fw_out.bin")));
            Assert.Equal(1, mp.run($"APT 1 DUT FLASH DUMP BIN {mp.file("nvds_out.bin")} 0x30000 0x40"));
            Assert.Equal(nvds, File.ReadAllBytes(mp.file("nvds_out.bin")));
        }
    }

    public class CliJobD18_UT : CliJob
    {
        [Fact]
        public void D18_a_journal_pushed_locked_keeps_its_tags_against_a_later_push()
        {
            // second is built from first, so both journals hold tag 21, with A1B2C3 and D4E5F6 as
            // the values.
            string blank = mp.file("j0.bin"), first = mp.file("j1.bin"), second = mp.file("j2.bin");
            string[] cmds =
            {
                "GLOBAL CHIP_TYPE Atm34",
                $"FILE SECJRNL {blank} BLANK",
                $"FILE SECJRNL {blank} TAG ADD 21 A1B2C3 {first}",
                $"FILE SECJRNL {first} TAG ADD 21 D4E5F6 {second}",
                $"APT 1 DUT SECJRNL PUSH_LOCK {first}",
                "APT 1 DUT SECJRNL TAG 21",
                $"APT 1 DUT SECJRNL PUSH {second}",
                "APT 1 DUT SECJRNL TAG 21",
                "EXIT",
            };
            mp.run("CLI", string.Join("\n", cmds) + "\n");

            Assert.Contains("Push NVDS failed.", mp.output);
            // Splitting on the line and subtracting one counts it, so the tag must read A1B2C3
            // both before and after the refused push.
            Assert.Equal(2, mp.output.Split(new[] { "Secure journal(21): A1B2C3" }, StringSplitOptions.None).Length - 1);
            // D4E5F6 must not appear anywhere in the output.
            Assert.DoesNotContain("D4E5F6", mp.output);
        }
    }

    public class CliJobE_UT : CliJob
    {
        [Fact]
        public void E_nvds_file_built_from_blank_and_tag_add_shows_the_tag()
        {
            string blank = mp.file("blank.nvds"), tagged = mp.file("tagged.nvds");
            mp.run("CLI", $"FILE NVDS {blank} BLANK\nFILE NVDS {blank} TAG ADD 01 001122334455 {tagged}\nFILE NVDS {tagged} SHOW TAG 01\nEXIT\n");

            Assert.DoesNotContain("Fail", mp.output);
            // The tag's six bytes are shown as space-separated hex pairs.
            Assert.Contains("00 11 22 33 44 55", mp.output);
        }
    }

    public class CliJobF_UT : CliJob
    {
        [Fact]
        public void F_script_run_programs_the_atm_that_file_atm_show_describes()
        {
            // 255 - i%251 gives 255 at i=0, and again at i=251.
            var app = Enumerable.Range(0, 512).Select(i => (byte)(255 - i % 251)).ToArray();
            File.WriteAllBytes(mp.file("app.bin"), app);
            File.WriteAllText(mp.file("fw.atm"), "[atm]\nfamily=Atm34\nname=job_fw\nsdk_ver=5.0.0\nhas_nvds=false\n[partition_map]\nAPP=0x20000\n" +
                "[bin APP]\nfile=app.bin\nbin_addr=0x20000\nregion_start=0x20000\nregion_size=0x1000\nstorage_base_address=0x0\nwrite_type=Rram\n");
            // The script's atm parameter names fw.atm by its bare file name.
            File.WriteAllText(mp.file("program.xml"), "<CliScriptInfo><Name>program</Name><Params><atm>fw.atm</atm></Params></CliScriptInfo>");

            Assert.Equal(1, mp.run($"FILE ATM {mp.file("fw.atm")} SHOW"));
            Assert.Contains("name=job_fw", mp.output);
            Assert.Contains("APP=0x20000", mp.output);

            // RUN 1 runs the script on device 1, and the dump then shows the app bytes at the RRAM
            // address taken from the atm.
            Assert.Equal(1, mp.run($"SCRIPT {mp.file("program.xml")} RUN 1"));
            Assert.Equal(1, mp.run($"APT 1 DUT RRAM DUMP BIN {mp.file("out.bin")} 0x20000 0x200"));
            Assert.Equal(app, File.ReadAllBytes(mp.file("out.bin")));

            // REPEAT_CLI runs the command the given number of times.
            Assert.Equal(1, mp.run($"REPEAT_CLI 2 SCRIPT {mp.file("program.xml")} RUN 1"));
            Assert.Contains("RUN SCRIPT " + mp.file("program.xml") + " RUN 1 2 times:", mp.output);
            // Exactly two "Success" lines must appear, one for each repetition.
            Assert.Equal(2, mp.output.Split(new[] { "Success" }, StringSplitOptions.None).Length - 1);

            // An interactive session runs the commands read from stdin and ends on EXIT.
            string session = $"APT 1 DUT RRAM ERASE 0x20000 0x1000\nSCRIPT {mp.file("program.xml")} RUN 1\n" +
                $"APT 1 DUT RRAM DUMP BIN {mp.file("out2.bin")} 0x20000 0x200\nEXIT\n";
            // The session first erases the region, so out2.bin matches only if the script
            // programmed the RRAM again.
            Assert.Equal(0, mp.run("CLI", session));
            Assert.Equal(app, File.ReadAllBytes(mp.file("out2.bin")));

            // An empty parameter list keeps the elements after it.
            File.WriteAllText(mp.file("empty.xml"), "<CliScriptInfo><Params/><Name>program</Name></CliScriptInfo>");
            Assert.NotEqual(1, mp.run($"SCRIPT {mp.file("empty.xml")} RUN 1"));
            // The message quotes the name "program", so the Name element after the self-closing
            // Params was read, and the run fails only because the atm parameter is missing.
            Assert.Contains("The script \"program\" need set parameter \"atm\".", mp.output);
        }
    }
}
