/*
 * Parses whitespace-split console commands and turns them into board operations through
 * AtmMeasure, or into NVDS/OTP file edits. ExecuteCommand is the single entry point: it first
 * offers the words to the CliCmdRunner task table, then falls back to a switch on the first word
 * (EXIT, FILE, APT, LOG, HELP). APT commands go through cmd_apt into subcmd_mp or subcmd_agdut,
 * which initialise the DUT or AG board before any hardware call. Chip types, baud rates and
 * secure-debug settings come from the shared CliGlobalValue.Inst. Usage texts are static fields
 * filled by InitCli, and CliLoop repeats the read-and-execute cycle until isRunning is cleared or
 * input ends.
 */
using Belrelin.Common;
using Belrelin.Lib;
using Belrelin.XML;
using NLog;
using System;
using System.Linq;
using System.IO;
using NLog.Targets;
using static Belrelin.Lib.AtmMeasure;
using static Belrelin.Common.AttributeUtils;
using static Belrelin.CLI.RF_MODE;
using static Belrelin.Lib.ATM_PHY;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Reflection;

namespace Belrelin.CLI
{
    /// <summary>
    /// console command-line start of CLI for non UI scenarios
    /// </summary>
    public static class MPToolCli
    {
        #region declaration
        /// <summary>
        /// Win32 call returning the handle of the process's console window, or IntPtr.Zero when
        /// there is none; StartCli stores the result in ConsoleWindowHnd.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        /// <summary>
        /// Win32 call used by ShowCli to show or hide the console window with SW_SHOW or SW_HIDE.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        extern static bool CloseWindow(IntPtr hWnd);

        /// <summary>
        /// Win32 call used by StopCli to queue a Return key-down to the console window, so that a
        /// ReadLine blocked in CliLoop can come back and the loop can test isRunning.
        /// </summary>
        [DllImport("User32.Dll")]
        extern static bool PostMessage(IntPtr hWnd, uint msg, int wParam, int lParam);

        /// <summary>
        /// Win32 virtual-key code for Enter, sent together with WM_KEYDOWN by StopCli.
        /// </summary>
        private const int VK_RETURN = 0x0D;
        /// <summary>
        /// Holds the first DevID reported by the most recent APT DISC that found at least one
        /// board. A discovery that finds nothing leaves the previous value in place, and it stays 0
        /// until some discovery succeeds.
        /// </summary>
        public static ushort last_disc_cmd_first_device = 0;

        private const int WM_KEYDOWN = 0x100;

        /// <summary>
        /// ShowWindow command values used by ShowCli: 0 hides the console, 5 shows it.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;
        /// <summary>
        /// Captured once in StartCli. StopCli posts to it and also checks it for IntPtr.Zero to
        /// decide whether the loop thread can still be woken.
        /// </summary>
        public static IntPtr ConsoleWindowHnd;
        #region usage define
        /// <summary>
        /// These composite usage texts are null until InitCli assembles them from the fixed strings
        /// below and from the CMD constants of the CliCmd classes. cmd_help and the error paths
        /// print them.
        /// </summary>
        private static string CMD_DUT_FLASH_USAGE;
        private static string CMD_DUT_UART_USAGE;
        private static string CMD_DUT_USAGE;
        private static string CMD_FILE_USAGE;
        private static string CMD_AG_USAGE;
        private static string CMD_MP_USAGE;
        private static string CMD_LOG_USAGE;

        /// <summary>
        /// In the usage strings, angle brackets mark required words and parenthesised groups mark
        /// optional parts or alternatives. The argument-count checks in subcmd_agdut and cmd_file
        /// follow these layouts.
        /// </summary>
        private static string CMD_DUT_FLASH_NVDS_USAGE = "APT <DevID> DUT FLASH NVDS <nvds file> <(nvds addr) (nvds max size)>";
        private static string CMD_DUT_FLASH_PNVDS_USAGE = "APT <DevID> DUT FLASH PNVDS <saved file> <(nvds addr) (nvds max size)>";
        private static string CMD_DUT_FALSH_RAM_USAGE = "APT <DevID> DUT FLASH RAM <ram fw name>";
        private static string CMD_DUT_FLASH_OTP_USAGE = "APT <DevID> DUT FLASH OTP <otp file> (SWD_ONLY | UART <Tx pin> <Rx pin> <Cts pin> <Rts pin>)";
        private static string CMD_DUT_FALSH_POTP_USAGE = "APT <DevID> DUT FLASH POTP <otp file>";
        private static string CMD_DUT_FALSH_N32C_USAGE = "APT <DevID> DUT FLASH N32C";
        private static string CMD_DUT_FALSH_ERASE_USAGE = "APT <DevID> DUT FLASH ERASE <addr> <size>";
        private static string CMD_DUT_FLASH_VFW_USAGE = "APT <DevID> DUT FLASH VFW <elf file> (addr)";

        /// <summary>
        /// subcmd_mp checks word counts that include MP, TEST and the test kind. For example, PER
        /// has five parameters after it, so the array after "APT &lt;DevID&gt;" must hold exactly 8
        /// words.
        /// </summary>
        private static string CMD_MP_TEST_PER = "APT <DevID> MP TEST PER <PHY> <CHANNEL> <PACKET_TYPE> <PKT_LEN> <DURATION_MS>";
        private static string CMD_MP_TEST_FOS = "APT <DevID> MP TEST FOS <PHY> <CHANNEL> <PACKET_TYPE> <PKT_LEN>";
        private static string CMD_MP_TEST_CAL = "APT <DevID> MP TEST CAL <GAIN_INDEX> <CHANNEL>";
        private static string CMD_MP_TEST_ADV = "APT <DevID> MP TEST ADV <BD_ADDR>";
        private static string CMD_MP_TEST_CONN = "APT <DevID> MP TEST CONN <BD_ADDR>";
        private static string CMD_DUT_UART_MUX_USAGE = "APT <DevID> DUT UART MUX <Tx pin> <Rx pin> <Cts pin> <Rts pin>";
        private static string CMD_DUT_UART_RX_ENABLE_USAGE = "APT <DevID> DUT UART RX_ENABLE";
        private static string CMD_DISC = "APT DISC";
        private static string CMD_DUTAG_CAP_SET = "APT <DevID> (AG|DUT) CAP SET <val>";
        private static string CMD_DUTAG_CAP_GET = "APT <DevID> (AG|DUT) CAP GET";
        private static string CMD_DUTAG_IO_SET = "APT <DevID> (AG|DUT) IO (SETUP|SET) <io> (0|1)";
        private static string CMD_DUTAG_IO_GET = "APT <DevID> (AG|DUT) IO GET <io>";
        private static string CMD_DUTAG_GADC_SENSE = "APT <DevID> (AG|DUT) GADC_GET <ch> <gext>";
        private static string CMD_DUTAG_GADC_CALI = "APT <DevID> (AG|DUT) GADC_CALIBRATE <ch> <gext> <(volt=2.5) (ratio=3.2)>";
        private static string CMD_DUTAG_TRX_USAGE = "APT <DevID> (AG|DUT) TEST (TX|RX) <PHY> <CHANNEL> <PACKET_TYPE> <PKT_LEN> <DURATION_MS>";
        private static string CMD_DUTAG_TRX_END = "APT <DevID> (AG|DUT) TEST END";
        private static string CMD_DUTAG_ADV_START = "APT <DevID> (AG|DUT) TEST ADV START <payloads>";
        private static string CMD_DUTAG_ADV_STOP = "APT <DevID> (AG|DUT) TEST ADV STOP";
        private static string CMD_DUTAG_WURX_SEND_TX_PACKET = "APT <DevID> (AG|DUT) TEST WURX SEND_TX_PACKET";
        private static string CMD_DUTAG_WURX_RESET_RX = "APT <DevID> (AG|DUT) TEST WURX RESET_RX";
        private static string CMD_DUTAG_WURX_CHECK_RX_COUNT = "APT <DevID> (AG|DUT) TEST WURX CHECK_RX_COUNT <count1_limit> <count2_limit>";
        private static string CMD_DUTAG_TRX_GAIN = "APT <DevID> (AG|DUT) GAIN <GAIN_INDEX>";
        private static string CMD_DUTAG_DEV_RESET = "APT <DevID> (AG|DUT) RESET";
        private static string CMD_DUTAG_VERSION = "APT <DevID> (AG|DUT) VERSION";
        private static string CMD_DUT_LOG = "APT <DevID> DUT LOG";
        private static string CMD_FILE_NVDS_BLANK = "FILE (NVDS|MPREGION) <file> BLANK";
        private static string CMD_FILE_NVDS_SHOW = "FILE (OTP|NVDS|MPREGION) <file> SHOW";
        private static string CMD_FILE_NVDS_SHOW_TAG = "FILE (OTP|NVDS|MPREGION) <file> SHOW TAG <tag>";
        private static string CMD_FILE_NVDS_TAG_ADD = "FILE (OTP|NVDS|MPREGION) <file> TAG ADD <tag> <hex string> <new file>";
        private static string CMD_FILE_NVDS_MERGE = "FILE (OTP|NVDS|MPREGION) <file> MERGE <added file> <new file>";
        private static string CMD_SETTING_BAUDRATE = "SETTING BAUDRATE <baud rate>";
        private static string CMD_HELP = "HELP <MP|DUT|AG|FILE|LOG|SETTING|PARAM>";

        /// <summary>
        /// General summary lines that ExecuteCommand appends to the error text when a command ends
        /// with InvalidParameter or UnknownCommand.
        /// </summary>
        private static string CMD_CLI_DESC = "* CLI\n    Enter interactive mode.\n\n";
        private static string CMD_DISC_DESC = "* " + CMD_DISC + "\n    Discover board.\n\n";
        private static string CMD_DUTAG_DESC = "* APT <DevId> (AG|DUT) ...\n    Control AG or DUT.\n\n";
        private static string CMD_MP_DESC = "* APT <DevId> MP ...\n    Test DUT through AG\n\n";
        private static string CMD_FILE_DESC = "* FILE (NVDS|OTP) <file> ...\n    Manipulate NVDS or OTP files\n\n";
        private static string CMD_HELP_DESC = "* " + CMD_HELP + "\n    Help for detail command descriptions.\n\n";
        private static string CMD_LOG_DESC = "* LOG ...\n    Control log file setting\n\n";
        /// <summary>
        /// cmd_log takes the DevID as an optional third word. Without it, the action applies to
        /// MPLoggerService.ALL_DEVICE.
        /// </summary>
        private static string CMD_LOG_REFRESH = "LOG REFRESH <DevID>";
        private static string CMD_LOG_FINISHED = "LOG FINISHED <DevID>";
        #endregion usage define

        /// <summary>
        /// Loop condition for CliLoop; only StopCli clears it. It is tested only between commands,
        /// so a command already running is allowed to finish.
        /// </summary>
        private static bool isRunning = true;
        /// <summary>
        /// Records the last value passed to ShowCli.
        /// </summary>
        public static bool Visible = true;
        #endregion declaration

        /// <summary>
        /// flow control main thread start function. When it start, it will stop reading program arguments and go to non ui mode
        /// </summary>
        public static Thread cli = null;

        #region Command "exit"

        /// <summary>
        /// Exit the application
        /// Usage : exit
        /// </summary>
        public static CommandStatus cmd_exit(string[] args, ref string err_msg)
        {
            // Environment.Exit ends the process at once with exit code 0 and does not return. The
            // return statement exists only to satisfy the method signature.
            Environment.Exit(0);
            return (CommandStatus.Success);
        }
        #endregion

        /// <summary>
        /// For log application use. These is the implementation of LOG command. This command is used to inform 
        /// this program to clear its log content ie. restart specific log file or finish the log file.
        /// </summary>
        /// <param name="args"></param>
        /// <param name="err_msg"></param>
        /// <returns></returns>
        public static CommandStatus cmd_log(string[] args, ref string err_msg)
        {
            // args[0] is "LOG", so at least an action word must follow. "LOG FINISHED" has length
            // 2 and applies to all devices.
            if (args.Length < 2)
            {
                Console.WriteLine("Invalid paramter!");
                return CommandStatus.Fail;
            }
            // A DevID is parsed only when there are exactly three words. With four or more words,
            // the extra words are ignored and the action still targets ALL_DEVICE.
            ushort device_id = MPLoggerService.ALL_DEVICE;
            if(args.Length == 3)
            {
                if (!ushort.TryParse(args[2], out device_id))
                {
                    Console.WriteLine("Invalid paramter!");
                    return CommandStatus.Fail;
                }
            }

            // The action word is matched case-insensitively. Every failure prints to the console
            // and leaves err_msg empty, so ExecuteCommand shows only the status name.
            if(args[1].ToUpper() == "REFRESH")
            {
                MPLoggerService.RefreshCliLoggerTime(device_id);
                return CommandStatus.Success;
            }
            else if (args[1].ToUpper() == "FINISHED")
            {
                MPLoggerService.FinishCliLog(device_id);
                return CommandStatus.Success;
            }
            Console.WriteLine("Invalid paramter!");
            return CommandStatus.Fail;
        }

        /// <summary>
        /// HELP command for dumping command dscription for various sub-range command
        /// </summary>
        public static CommandStatus cmd_help(string[] args, ref string err_msg)
        {
            // Exactly one topic word is required. Otherwise err_msg receives the HELP syntax, and
            // the InvalidParameter status makes ExecuteCommand add the general summary as well.
            if (args.Length != 2)
            {
                err_msg = CMD_HELP;
                return CommandStatus.InvalidParameter;
            }
            // The topic is matched case-insensitively. An unknown topic, including SETTING from
            // the HELP syntax, prints nothing here but still gets the "help param" hint and
            // returns Success.
            switch (args[1].ToUpper())
            {
                case "DUT":
                    Console.WriteLine(CMD_DUT_USAGE);
                    Console.WriteLine("\nExamples as DevID=16:");
                    Console.WriteLine("---------------------------------------------------------------------");
                    Console.WriteLine("* Testing DUT RX by unit operation:");
                    Console.WriteLine("APT 16 DUT TEST RX 1 19 3 31 1000");
                    Console.WriteLine("APT 16 AG TEST TX 1 19 3 31 1000");
                    Console.WriteLine("APT 16 DUT TEST END");
                    Console.WriteLine("\n* Write firmware:");
                    Console.WriteLine("APT 16 DUT FLASH FW myfw.elf ");
                    break;

                case "AG":
                    Console.WriteLine(CMD_AG_USAGE);
                    Console.WriteLine("\nExamples as DevID=16:");
                    Console.WriteLine("---------------------------------------------------------------------");
                    Console.WriteLine("* Testing DUT TX by unit operation");
                    Console.WriteLine("APT 16 AG TEST RX 1 19 3 31 1000");
                    Console.WriteLine("APT 16 DUT TEST TX 1 19 3 31 1000");
                    Console.WriteLine("APT 16 AG TEST END");
                            break;

                case "MP":
                    Console.WriteLine(CMD_MP_USAGE);
                    Console.WriteLine("\nExamples as DevID=16:");
                    Console.WriteLine("---------------------------------------------------------------------");
                    Console.WriteLine("* Testing DUT PER");
                    Console.WriteLine("APT 16 MP TEST PER 1 0 1 31 2000");
                    Console.WriteLine("\n* Trim DUT crystal");
                    Console.WriteLine("APT 16 MP TEST CAL 0 39");
                    Console.WriteLine("\n* Testing DUT ADV");
                    Console.WriteLine("APT 16 MP TEST ADV C5:3F:53:DD:E3:FA");
                    break;

                case "FILE":
                    Console.WriteLine(CMD_FILE_USAGE);
                    Console.WriteLine("\nExamples");
                    Console.WriteLine("---------------------------------------------------------------------");
                    Console.WriteLine("* Show OTP file content:");
                    Console.WriteLine("FILE OTP otp_nvds.nvm SHOW");
                    Console.WriteLine("\n* Add TAG to OTP file:");
                    Console.WriteLine("FILE OTP otp_nvds.nvm TAG ADD 01 001122334455 otp_new.nvm");
                    Console.WriteLine("\n* Merge two OTP files:");
                    Console.WriteLine("FILE OTP otp_nvds.nvm MERGE added.nvm otp_new.nvm");
                    break;

                case "LOG":
                    Console.WriteLine(CMD_LOG_USAGE);
                    Console.WriteLine("\nExamples");
                    Console.WriteLine("---------------------------------------------------------------------");
                    Console.WriteLine("* Notify log finished");
                    Console.WriteLine("LOG FINISHED");
                    break;

                case "PARAM":
                    // These ranges are only printed. The parsers do not enforce them: TestRfRole,
                    // for instance, casts any number to ATM_PHY, and String2UInt32 turns text it
                    // cannot parse into 0.
                    Console.WriteLine("<PHY>: 1-1M, 2-2M, 3-Coded (S8), 4-Coded (S2)");
                    Console.WriteLine("<CHANNEL>: (Freq-2402)/2. 0-2402, 1-2404, 2-2406, ... 39-2480");
                    Console.WriteLine("<PACKET_TYPE>: 0-PRBS9, 1-11110000, 2-10101010, 3-PRBS15");
                    Console.WriteLine("               4-11111111, 5-00000000, 6-00001111, 7-01010101");
                    Console.WriteLine("<PKT_LEN>: 0-255");
                    Console.WriteLine("<DURATION_MS>: 0-INFINITE, 200 ~ 8,000 ms");
                    Console.WriteLine("<GAIN_INDEX>: 0:-20, 1:-10, 2:-6, 3:-4, 4:-2, 5:0, 6:+2, 7:+4 (dBm)");
                    Console.WriteLine("<ON|OFF>: 1/0");
                    Console.WriteLine("<TAG>: 0-255");
                    break;

                default:
                    break;
            }
            // The hint follows every topic except PARAM itself, unknown topics included.
            if (args[1].ToUpper() != "PARAM") {
                Console.WriteLine("\nPlease type \"help param\" for parameter definition.\n");
            }

            return (CommandStatus.Success);
        }
        #region Command "DUT"
        /// <summary>
        /// Runs one RF operation for a single role; args holds the words after "TEST &lt;mode&gt;".
        /// END stops the running test and reports the received count. TX, CTX and RX parse five
        /// parameters, reset the board, then start. RSSI skips parsing, resets, and reads a value.
        /// The result is Success or Fail from the last library call kept in ret.
        /// </summary>
        static CommandStatus TestRfRole(string[] args, ushort Devid, ATM_ROLE role, RF_MODE mode)
        {
            bool ret;

            ushort Counter = 0;
            uint Packetcounter = 0;

            // The END path neither resets the board nor parses parameters. PrisaRenUnitRfEnd fills
            // Counter with the received packet count, and the count is printed whether or not the
            // call succeeded.
            if (mode == END)
            {
                ret = AtmMeasure.PrisaRenUnitRfEnd(Devid, role, ref Counter);
                Console.WriteLine("\nReceive {0} packets.\n", Counter);
                return ret ? CommandStatus.Success : CommandStatus.Fail;
            }

            ATM_PHY phy = ATM_PHY.LE_1M;
            uint freq = 0;
            ATM_PKTTYPE pkt_type = ATM_PKTTYPE.ATM_PKT_TYPE_PRBS9;
            uint len = 0;
            // A duration of 0 means no timed stop: the test keeps running until a later TEST END.
            uint time_ms = 0;// forever

            sbyte rssi = 0;
            // common parameter for tx/rx operation
            if (mode != RSSI)
            {
                // TX, CTX and RX all need at least five values here, CTX included; CTX parses a
                // duration but its case never reads it. Missing values return InvalidParameter
                // before the board is touched.
                if (args.Length < 5) return CommandStatus.InvalidParameter;
                // String2UInt32 accepts decimal or 0x-prefixed hex and yields 0 for text it cannot
                // parse. So "0x13" gives channel 19, while "abc" silently gives PHY 0.
                phy = (ATM_PHY)String2UInt32(args[0]);
                freq = String2UInt32(args[1]);
                pkt_type = (ATM_PKTTYPE)String2UInt32(args[2]);
                len = String2UInt32(args[3]);
                time_ms = String2UInt32(args[4]);
            }
            // The board for this role is reset before every TX, CTX, RX or RSSI operation. The
            // following case overwrites ret, so a failed reset is never reported on its own.
            ret = AtmMeasure.PrisaRenBoardReset(Devid, role);
            switch (mode)
            {
                #region case CTX.
                case CTX:
                    // CTX starts transmitting and then asks the board to keep going. The result of
                    // the continue call is not checked, so the command's status is the status of
                    // the start.
                    ret = AtmMeasure.PrisaRenUnitRfTxStart(Devid, role, phy, freq, pkt_type, len);
                    // if success, continuous transmission
                    if (ret)
                    {
                        AtmMeasure.PrisaRenUnitRfTxContinue(Devid, role);
                    }
                    break;
                #endregion
                #region case TX.
                case TX:
                    ret = AtmMeasure.PrisaRenUnitRfTxStart(Devid, role, phy, freq, pkt_type, len);

                    // When TX has a duration, this thread sleeps for that time and then ends the
                    // test and reads the sent count. DURATION_MS 1000, for example, blocks the CLI
                    // for one second. Neither call after the sleep changes ret, so the status is
                    // the status of the start.
                    if (ret)
                    {
                        // stop and read packet count
                        if (time_ms != 0)//0= forever, no duration limit, so no additional action
                        {
                            System.Threading.Thread.Sleep((int)time_ms);

                            AtmMeasure.PrisaRenUnitRfEnd(Devid, role, ref Counter);
                            AtmMeasure.PrisaRenUnitRfTxPktCountRead(Devid, role, ref Packetcounter);
                            Console.WriteLine("Send {0} packets", Packetcounter);

                        }
                    }
                    break;
                #endregion
                #region case RX.
                case RX:
                    ret = AtmMeasure.PrisaRenUnitRfRxStart(Devid, role, phy, freq, pkt_type, len);

                    if (ret)
                    {
                        // stop and read packet count
                        if (time_ms != 0)//0= forever, no duration limit, so no additional action
                        {
                            // Unlike TX, RX stores the end result in ret, so a failed stop turns
                            // the whole command into Fail.
                            System.Threading.Thread.Sleep((int)time_ms);

                            ret = AtmMeasure.PrisaRenUnitRfEnd(Devid, role, ref Counter);
                            Console.WriteLine("\nReceive {0} packets.\n", Counter);
                        }
                    }
                    break;
                #endregion
                #region case RSSI.
                case RSSI:
                    // RSSI runs after the board reset above, and the value is printed only when
                    // the read succeeds.
                    ret = AtmMeasure.PrisaRenUnitRfRxRssiRead(Devid, role, ref rssi);
                    if (ret)
                    {
                        Console.WriteLine("\n[RSSI] {0}\n", rssi);
                    }
                    break;
                    #endregion
            }

            return ret ? CommandStatus.Success : CommandStatus.Fail;
        }

        /// <summary>
        /// args[0] must be START or STOP. START forwards every remaining word to AtmAdvStart as the
        /// payloads. Any other word leaves ret false and returns Fail without a message.
        /// </summary>
        private static CommandStatus TestADV(string[] args, ushort Devid, ATM_ROLE role)
        {
            bool ret = false;


            if (args[0].ToUpper() == "START")
            {
                ret = AtmMeasure.AtmAdvStart(Devid, role, args.Skip(1).ToArray());
            }
            else if (args[0].ToUpper() == "STOP")
            {
                ret = AtmMeasure.AtmAdvStop(Devid, role);
            }

            return ret ? CommandStatus.Success : CommandStatus.Fail;
        }
        /// <summary>
        /// Dispatches on the WURX action word, matched case-insensitively. An unrecognised action
        /// leaves ret false and returns Fail.
        /// </summary>
        private static CommandStatus TestWuRx(string[] args, ushort Devid, ATM_ROLE role)
        {
            bool ret = false;


            if (args[0].ToUpper() == "SEND_TX_PACKET")
            {
                ret = AtmMeasure.AtmWuRxSendTxPacket(Devid, role);
            }
            else if (args[0].ToUpper() == "RESET_RX")
            {
                ret = AtmMeasure.AtmWuRxResetRx(Devid, role);
            }
            else if (args[0].ToUpper() == "CHECK_RX_COUNT")
            {
                if (args.Length < 3)
                {
                    Console.WriteLine("\n[CHECK RX COUNT] invalid argument: " + CMD_DUTAG_WURX_CHECK_RX_COUNT);
                    // ret is still false at this point, so a missing limit always returns Fail.
                    return ret ? CommandStatus.Success : CommandStatus.Fail;
                }

                // Unlike String2UInt32, Convert.ToInt32 does not fall back to 0; non-numeric text
                // raises FormatException.
                var limit1 = Convert.ToInt32(args[1]);
                var limit2 = Convert.ToInt32(args[2]);
                ret = AtmMeasure.AtmWuRxCheckRxCount(Devid, role, limit1, limit2);
            }

            return ret ? CommandStatus.Success : CommandStatus.Fail;
        }


        #endregion

        #region mp test functions
        /// <summary>
        /// Runs two PER tests with the same parameters: AG transmitting to the DUT, then the DUT
        /// transmitting to the AG. Each run fills the counters and ten RSSI samples, which are
        /// printed with their average. The first failing run returns Fail, even when the first
        /// run's results were already printed.
        /// </summary>
        private static CommandStatus TestMpPer(string[] args, ushort devid)
        {
            ATM_PHY phy = (ATM_PHY)String2UInt32(args[0]);
            uint freq = String2UInt32(args[1]);
            ATM_PKTTYPE pkt_type = (ATM_PKTTYPE)String2UInt32(args[2]);
            uint len = String2UInt32(args[3]);
            uint time_ms = String2UInt32(args[4]);

            bool ret;
            uint tx_cnt = 0;
            ushort pkt_rx_cnt = 0;
            ushort pkt_dev_id = devid;

            // One ten-entry buffer is reused by both directions, and rssi_cnt is passed to the
            // library as its capacity.
            sbyte[] rssi = new sbyte[10];
            int rssi_cnt = 10;
            ATM_ROLE ag_role = ATM_ROLE.AG;
            // On an ATMAPT board the AG side uses the APTP_AG role, otherwise plain AG. The FOS
            // and CAL tests and subcmd_agdut make the same choice.
            if (AtmMeasure.PrisaRenBoardCheckType(devid) == ATM_BOARD_TYPE.ATM_BOARD_ATMAPT)
            {
                ag_role = ATM_ROLE.APTP_AG;
            }
            ret = AtmMeasure.PrisaRenAptPerTest(pkt_dev_id, ag_role, ATM_ROLE.DUT, phy, freq, pkt_type, len, time_ms, ref tx_cnt, ref pkt_rx_cnt, rssi, (uint)rssi_cnt);
            if (!ret)
                return CommandStatus.Fail;

            Console.WriteLine("\n\n[RF PER Test] AG --> DUT, TxCnt: {0}, RxCnt: {1}", tx_cnt, pkt_rx_cnt);
            Console.Write("[RSSI] ");
            int rssi_sum = 0;
            for (int i = 0; i < rssi_cnt; i++)
            {
                Console.Write("{0} ", rssi[i]);
                rssi_sum += rssi[i];
            }
            // Integer division truncates toward zero. Samples that sum to -455 over 10 entries
            // therefore print an average of -45.
            rssi_sum /= rssi_cnt;
            Console.Write("\n[AVG RSSI] {0}\n", rssi_sum);


            // Roles are swapped for the second run: the DUT transmits and the AG side receives.
            // tx_cnt, pkt_rx_cnt and rssi are the same variables as in the first run.
            ret = AtmMeasure.PrisaRenAptPerTest(pkt_dev_id, ATM_ROLE.DUT, ag_role, phy, freq, pkt_type, len, time_ms, ref tx_cnt, ref pkt_rx_cnt, rssi, (uint)rssi_cnt);
            if (!ret)
                return CommandStatus.Fail;

            Console.WriteLine("\n\n[RF PER Test] DUT --> AG, TxCnt: {0}, RxCnt: {1}", tx_cnt, pkt_rx_cnt);
            Console.Write("[RSSI] ");
            rssi_sum = 0;
            for (int i = 0; i < rssi_cnt; i++)
            {
                Console.Write("{0} ", rssi[i]);
                rssi_sum += rssi[i];
            }
            rssi_sum /= rssi_cnt;
            Console.Write("\n[AVG RSSI] {0}\n", rssi_sum);

            return CommandStatus.Success;
        }

        /// <summary>
        /// Reads the DUT's current crystal value, then runs crystal calibration with the DUT
        /// transmitting and the AG side receiving, at the given gain index and channel. A failed
        /// first read only skips its printout. The calibration result alone decides the status.
        /// </summary>
        private static CommandStatus TestMpCal(string[] args, ushort devid)
        {
            // String2Byte truncates to the low byte, so a gain of "300" becomes 44.
            byte g_idx = String2Byte(args[0]);
            uint channel = String2UInt32(args[1]);

            bool ret;
            ushort pkt_dev_id = devid;

            byte dut_xtal_val = 0;
            int freq_offset = 0;

            ret = AtmMeasure.PrisaRenUnitCalRead(pkt_dev_id, ATM_ROLE.DUT, ref dut_xtal_val);
            if (ret)
            {
                Console.Write("\n[DUT] Current Cal. 0x{0:x2}\n", dut_xtal_val);
            }
            ATM_ROLE ag_role = ATM_ROLE.AG;
            if (AtmMeasure.PrisaRenBoardCheckType(devid) == ATM_BOARD_TYPE.ATM_BOARD_ATMAPT)
            {
                ag_role = ATM_ROLE.APTP_AG;
            }
            RfTestRoles roles = new RfTestRoles() { Tx = ATM_ROLE.DUT, Rx = ag_role };

            RfTestParam param = new RfTestParam() { Gain = g_idx, Channel = channel };

            // dut_xtal_val goes in by reference holding the value read above, or 0 if that read
            // failed, and comes back holding the calibrated value.
            ret = AtmMeasure.PrisaRenAptXtalCal(pkt_dev_id, roles, param, ref dut_xtal_val, ref freq_offset);
            if (ret)
            {
                Console.Write("\n\n[16M XTAL Calibration] DUT: 0x{0:x2}, Freq Offset: {1}\n\n", dut_xtal_val, freq_offset);
            }

            return ret ? CommandStatus.Success : CommandStatus.Fail;
        }

        private static CommandStatus TestMpAdv(string[] args, ushort devid)
        {
            // MPUtil.String2BDADDR turns the text address, such as C5:3F:53:DD:E3:FA, into the
            // byte array the advertising test expects.
            byte[] dut_ad = MPUtil.String2BDADDR(args[0]);

            bool ret;
            ushort pkt_dev_id = devid;

            ret = AtmMeasure.PrisaRenAptAdvTest(pkt_dev_id, dut_ad);
            // The boolean outcome is printed in both cases; the return status carries the same
            // result.
            Console.WriteLine("Atm_MpAdvertisingTest: {0}", ret);

            return ret ? CommandStatus.Success : CommandStatus.Fail;
        }

        private static CommandStatus TestMpConn(string[] args, ushort devid)
        {
            byte[] dut_ad = MPUtil.String2BDADDR(args[0]);

            bool ret;
            ushort pkt_dev_id = devid;

            ret = AtmMeasure.PrisaRenAptConnTest(pkt_dev_id, dut_ad);
            Console.WriteLine("Atm_MpConnectionTest: {0}", ret);

            return ret ? CommandStatus.Success : CommandStatus.Fail;
        }

        /// <summary>
        /// Frequency-offset test: the DUT transmits with the given PHY, channel, packet type and
        /// length, and the AG side measures the offset. No duration word is taken.
        /// </summary>
        private static CommandStatus TestMpFos(string[] args, ushort devid)
        {
            ATM_PHY phy = (ATM_PHY)String2UInt32(args[0]);
            uint freq = String2UInt32(args[1]);
            ATM_PKTTYPE pkt_type = (ATM_PKTTYPE)String2UInt32(args[2]);
            uint len = String2UInt32(args[3]);
            bool ret;
            ushort pkt_dev_id = devid;
 
            int freq_offset = 0;
            ATM_ROLE ag_role = ATM_ROLE.AG;
            if (AtmMeasure.PrisaRenBoardCheckType(devid) == ATM_BOARD_TYPE.ATM_BOARD_ATMAPT)
            {
                ag_role = ATM_ROLE.APTP_AG;
            }
            ret = AtmMeasure.PrisaRenAptFosTest(pkt_dev_id, ATM_ROLE.DUT, ag_role, phy, freq, pkt_type, len, ref freq_offset);
            if (ret)
            {
                Console.WriteLine("\n\n[RF FOS Test] DUT --> AG");
                Console.WriteLine("[Freq Offset] {0}", freq_offset);
            }

            return ret ? CommandStatus.Success : CommandStatus.Fail;
        }

        #endregion mp test functions
        /// <summary>
        /// APT &lt;DevId&gt; MP TEST ... : runs a production test of the DUT through the AG
        /// </summary>
        public static CommandStatus subcmd_mp(ushort devid, string[] real_args, ref string err_msg)
        {
            // real_args is the full line "APT <DevId> MP TEST ...". Skipping two words leaves
            // args[0]=MP, args[1]=TEST and args[2]=kind. "APT 16 MP TEST PER 1 0 1 31 2000", for
            // instance, yields 8 words and hands 5 parameters to TestMpPer.
            string[] args = real_args.Skip(2).ToArray();

            // APT <DevId> MP TEST PER <PHY> <CHANNEL> <PACKET_TYPE> <PKT_LEN> <DURATION_MS>
            // APT <DevId> MP TEST FOS <PHY> <CHANNEL> <PACKET_TYPE> <PKT_LEN>
            // APT <DevId> MP TEST CAL <GAIN_INDEX> <CHANNEL>
            // APT <DevId> MP TEST ADV <BD_ADDR>
            // APT <DevId> MP TEST CONN <BD_ADDR>
            if (args.Length < 3|| args[1].ToUpper() != "TEST")
            {
                err_msg = "Usage:\n APT <DevId> MP TEST ...";
                return CommandStatus.InvalidParameter;
            }
            // Both chip types must have been set explicitly in CliGlobalValue before any MP test.
            // These checks come before any board is touched.
            if (!CliGlobalValue.Inst.is_explicit_chip)
            {
                const string explicit_chip_err_msg = "No explicit device IC tpye, please set device chip type first.";
                MPLoggerService.LOG(devid).Error(explicit_chip_err_msg);
                Console.WriteLine(explicit_chip_err_msg);
                return CommandStatus.Fail;
            }
            if (!CliGlobalValue.Inst.is_explicit_ag_chip)
            {
                const string ag_explicit_chip_err_msg = "No explicit AG IC tpye, please set AG chip type first.";
                MPLoggerService.LOG(devid).Error(ag_explicit_chip_err_msg);
                Console.WriteLine(ag_explicit_chip_err_msg);
                return CommandStatus.Fail;
            }
            // The DUT is initialised first, then the AG. Either failure status, such as
            // DeviceNotFound, is returned as is for ExecuteCommand to report. Both happen before
            // the test kind is validated, so an unknown kind still initialises both boards.
            CommandStatus err_ret = init_device(devid);
            if (err_ret != CommandStatus.Success)
                return err_ret;
            err_ret = init_ag(devid);
            if (err_ret != CommandStatus.Success)
                return err_ret;


            switch (args[2].ToUpper())
            {
                case "PER":
                    // Each count includes MP, TEST and the kind: PER needs 8 words, FOS 7, CAL 5,
                    // ADV and CONN 4.
                    if (args.Length == 8)
                        return TestMpPer(args.Skip(3).ToArray(), devid);
                    else
                    {
                        err_msg = "Usage:\n";
                        err_msg += " " + CMD_MP_TEST_PER + "\n";
                    }

                    break;

                case "FOS":
                    if (args.Length == 7)
                        return TestMpFos(args.Skip(3).ToArray(), devid);
                    else
                    {
                        err_msg = "Usage:\n";
                        err_msg += " " + CMD_MP_TEST_FOS + "\n";
                    }
                    
                    break;

                case "CAL":
                    if (args.Length == 5)
                        return TestMpCal(args.Skip(3).ToArray(), devid);
                    else
                    {
                        err_msg = "Usage:\n";
                        err_msg += " " + CMD_MP_TEST_CAL + "\n";
                    }
                    
                    break;

                case "ADV":
                    if (args.Length == 4)
                        return TestMpAdv(args.Skip(3).ToArray(), devid);
                    else
                    {
                        err_msg = "Usage:\n";
                        err_msg += " " + CMD_MP_TEST_ADV + "\n";
                    }
                    
                    break;

                case "CONN":
                    if (args.Length == 4)
                        return TestMpConn(args.Skip(3).ToArray(), devid);
                    else
                    {
                        err_msg = "Usage:\n";
                        err_msg += " " + CMD_MP_TEST_CONN + "\n";
                    }

                    break;
                default:
                    // An unknown kind lists all five MP TEST forms.
                    err_msg = args[2] + ": unknown\n";
                    err_msg += "Usage:\n";
                    err_msg += " " + CMD_MP_TEST_PER + "\n";
                    err_msg += " " + CMD_MP_TEST_FOS + "\n";
                    err_msg += " " + CMD_MP_TEST_CAL + "\n";
                    err_msg += " " + CMD_MP_TEST_ADV + "\n";
                    err_msg += " " + CMD_MP_TEST_CONN + "\n";
                    break;
            }
            // Every path that does not run a test ends here. InvalidParameter makes ExecuteCommand
            // append the general summary after the specific usage.
            return CommandStatus.InvalidParameter;


        }

        /// <summary>
        /// OpenNvds
        /// </summary>
        private static CommandStatus OpenNvds(string file, bool isotp, ref string err_msg, ref NVDSFile nvds)
        {
            // Checks that the file exists, loads it with the OTP loader or the flash/RRAM loader,
            // and rejects it unless is_valid is set. On success nvds holds the loaded file.
            // Otherwise err_msg is set and FileNotFound or Fail is returned. MPREGION files arrive
            // with isotp false, so they take the flash/RRAM loader.
            string nvds_name = isotp ? "OTP" : "NVDS";
            if (!System.IO.File.Exists(file))
            {
                err_msg = "\"" + file + "\" not found";
                return CommandStatus.FileNotFound;
            }

            if (!isotp)
            {
                nvds = NVDSFile.load_flash_rram_nvds_file(file);
            }
            else
            {
                nvds = NVDSFile.load_otp_nvds_file(file);
            }
            if (!nvds.is_valid)
            {
                err_msg = "\"" + file + "\" is not a valid " + nvds_name + " file";
                return CommandStatus.Fail;
            }
            return CommandStatus.Success;
        }
        /// <summary>
        /// StringToByteArray
        /// </summary>
        private static byte[] StringToByteArray(string hex)
        {
            // Converts pairs of hex digits into bytes: "001122" gives {0x00, 0x11, 0x22} and an
            // empty string gives an empty array. An odd length returns null. Convert.ToByte with
            // base 16 raises FormatException on a non-hex pair.
            int NumberChars = hex.Length;
            if ((NumberChars % 2) == 1)
            {
                return (null);
            }
            var bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        #region Command "file"
        public static CommandStatus cmd_file(string[] args, ref string err_msg)
        {
            if (args.Length <= 1)
                return CommandStatus.InvalidParameter;
            if (args.Length < 4)
            {
                err_msg = CMD_FILE_USAGE;
                return CommandStatus.InvalidParameter;
            }

            switch (args[1].ToUpper())
            {
                #region case NVDS.
                case "OTP":
                case "NVDS":
                case "MPREGION":
                    {
                        // Only OTP selects the OTP loader. NVDS and MPREGION share the flash/RRAM
                        // path.
                        bool isotp = args[1].ToUpper() == "OTP";
                        switch (args[3].ToUpper())
                        {
                            #region case SHOW.
                            case "SHOW":
                                {
                                    NVDSFile mynvds = null;
                                    CommandStatus retVal = OpenNvds(args[2], isotp, ref err_msg, ref mynvds);
                                    if (retVal != CommandStatus.Success)
                                    {
                                        return retVal;
                                    }
                                    // With no extra words, every valid tag is printed as "@offset
                                    // TAG value-bytes". The offset is four lowercase hex digits
                                    // and the tag and bytes are uppercase two-digit hex, for
                                    // example "@0010 01 00 11 22".
                                    if (args.Length == 4)
                                    {
                                        foreach (TLV tmp in mynvds.Tags)
                                        {
                                            if (tmp.IS_TAG_OK())
                                            {
                                                Console.Write(string.Format("@{0:x04} ", tmp._offset) + string.Format("{0:X02}", tmp.Tag));
                                                foreach (byte b in tmp.Value)
                                                {
                                                    Console.Write(string.Format(" {0:X02}", b));
                                                }
                                                Console.WriteLine("");
                                            }
                                        }
                                    }
                                    // SHOW TAG
                                    else if (args[4].ToUpper() == "TAG")
                                    {
                                        if (args.Length < 6)
                                        {
                                            err_msg = CMD_FILE_NVDS_SHOW_TAG;
                                            return CommandStatus.InvalidParameter;
                                        }
                                        // The tag number may be decimal or hex with a lowercase
                                        // "0x", so "26" and "0x1A" both select tag 26. "0X1A" goes
                                        // to the decimal parse instead, fails, and returns
                                        // InvalidParameter.
                                        int tag = 0;
                                        if (args[5].StartsWith("0x"))
                                        {
                                            if (!int.TryParse(args[5].Substring(2), System.Globalization.NumberStyles.HexNumber,
                                                System.Globalization.CultureInfo.InvariantCulture, out tag))
                                            {

                                                err_msg = CMD_FILE_NVDS_SHOW_TAG;
                                                return CommandStatus.InvalidParameter;
                                            }
                                        }
                                        else if(!int.TryParse(args[5],out tag)){

                                            err_msg = CMD_FILE_NVDS_SHOW_TAG;
                                            return CommandStatus.InvalidParameter;
                                        }

                                        // checking regular NVDS tags
                                        foreach (TLV tmp in mynvds.Tags)
                                        {
                                            // Every valid tag with a matching number is printed,
                                            // one line each, as space-separated value bytes with
                                            // no offset or tag prefix.
                                            if (tmp.IS_TAG_OK() && tmp.Tag == tag)
                                            {                                          
                                                Console.Write(string.Format("{0:X02}", tmp.Value[0]));
                                                foreach (byte b in tmp.Value.Skip(1))
                                                {
                                                    Console.Write(string.Format(" {0:X02}", b));
                                                }
                                                Console.WriteLine("");
                                            }
                                        }
                                    }
                                    return retVal;
                                }
                            #endregion
                            #region case BLANK.
                            case "BLANK":
                                if (isotp)
                                {
                                    Console.WriteLine("OTP can't create blank file!");
                                    return CommandStatus.InvalidParameter;
                                }
                                NVDSFile nvds = new NVDSFile();
                                nvds.isotp = isotp;
                                nvds.Tags = new TLVCollection();
                                nvds.ToTmpFile(args[2], 0);
                                return CommandStatus.Success;
                            #endregion
                            #region case TAG.
                            case "TAG":
                                {
                                    NVDSFile mynvds = null;

                                    #region check TAG sub-command exist
                                    if (args[4].ToUpper() == "ADD" || args[4].ToUpper() == "ADDF")
                                    {
                                        if (args.Length != 8)
                                        {
                                            err_msg = CMD_FILE_NVDS_TAG_ADD;
                                            return CommandStatus.InvalidParameter;
                                        }

                                        CommandStatus retVal = OpenNvds(args[2], isotp, ref err_msg, ref mynvds);
                                        if (retVal != CommandStatus.Success)
                                        {
                                            return retVal;
                                        }
                                        byte b_tag;
                                        try
                                        {
                                            // The tag here is always parsed as hex, so "10" means
                                            // tag 16. SHOW TAG would read the same "10" as decimal
                                            // 10.
                                            b_tag = byte.Parse(args[5], System.Globalization.NumberStyles.HexNumber);
                                        }
                                        catch
                                        {
                                            err_msg = "Invalid tag \"" + args[5] + "\"";
                                            return CommandStatus.InvalidParameter;
                                        }
                                        var value_hex_str = args[6];
                                        // An odd-length hex string makes StringToByteArray return
                                        // null, and that null is passed to the TLV constructor
                                        // unchanged.
                                        var value = StringToByteArray(value_hex_str);
                                        mynvds.OverwriteTag(new TLV((NvdsTags)b_tag, TLV.OK, value), args[4].ToUpper() == "ADDF");
                                        // ToTmpFile returns the path it wrote. Only a result equal
                                        // to the requested name counts as Success; anything else
                                        // is reported as FileExist.
                                        string ret_str = mynvds.ToTmpFile(args[7], 0);
                                        return ret_str == args[7] ? CommandStatus.Success : CommandStatus.FileExist;
                                    }
                                    else if (args[4].ToUpper() == "SET_CAP")
                                    {
                                        // SET_CAP reads the file path from FILE <type> <file>, two levels up.
                                        CliCmd_Base cmd = new CliCmd_FILE_OTP_SET_CAP() { parent = new CliCmd_FILE_OTP_TAG() { parent = new CliCmd_FILE_OTP() { file_path = args[2] } } };
                                        // The command object is filled from the full argument
                                        // array, starting at index 0, and then run. A failure in
                                        // either step copies its message into err_msg.
                                        var is_set = cmd.SetParameter(args, 0);
                                        if (is_set.ret != CommandStatus.Success)
                                        {
                                            err_msg = is_set.msg;
                                            return is_set.ret;
                                        }
                                        var ret = cmd.Run();
                                        if (ret.ret != CommandStatus.Success)
                                        {
                                            err_msg = ret.msg;
                                        }
                                        return ret.ret;
                                    }
                                    else
                                    {
                                        // An unknown TAG sub-command shows both the ADD and the
                                        // SET_CAP syntax.
                                        err_msg = CMD_FILE_NVDS_TAG_ADD + "\n" + CliCmd_FILE_OTP_SET_CAP.CMD;
                                        return CommandStatus.InvalidParameter;
                                    }
                                    #endregion  
                                }
                            #endregion
                            #region case MERGE.
                            case "MERGE":
                                {
                                    NVDSFile mynvds = null;
                                    NVDSFile secondNvds = null;
                                    if (args.Length != 6)
                                    {
                                        err_msg = CMD_FILE_NVDS_MERGE;
                                        return CommandStatus.InvalidParameter;
                                    }
                                    CommandStatus retVal;
                                    // The first file is opened, then the second. The first failure
                                    // returns its status and err_msg. Each valid tag of the second
                                    // file is passed in order to OverwriteTag on the first, and
                                    // the merged result is written to the sixth word's path.
                                    if ((retVal = OpenNvds(args[2], isotp, ref err_msg, ref mynvds)) == CommandStatus.Success)
                                    {
                                        if ((retVal = OpenNvds(args[4], isotp, ref err_msg, ref secondNvds)) == CommandStatus.Success)
                                        {
                                            //overwrite all TAG from the secondfile
                                            foreach (TLV tmp in secondNvds.Tags)
                                            {
                                                if (tmp.IS_TAG_OK())
                                                {
                                                    mynvds.OverwriteTag(tmp, false);
                                                }
                                            }
                                            var ret_str = mynvds.ToTmpFile(args[5], 0);
                                            return ret_str == args[5] ? CommandStatus.Success : CommandStatus.FileExist;
                                        }
                                    }
                                    return retVal;
                                }
                            #endregion
                            #region .
                            default:
                                {
                                    return CommandStatus.InvalidParameter;
                                }
                                #endregion
                        }
                    }
                // An unknown file type returns InvalidParameter without a specific message.
                default:
                    return CommandStatus.InvalidParameter;
                    #endregion
            }
        }
        #endregion



        #region cmd APT & DISC

        /// <summary>
        /// parse start address and size (hex with 0x or decimal) into hex strings
        /// </summary>
        public static bool get_addr_pair(string usage, string in_start, string in_size, out string str_start, out string str_size, ref string errmsg)
        {
            // Both outputs start empty so they are assigned even on failure. Each input is read as
            // hex after a 0x/0X prefix or as decimal, and both are returned as uppercase hex
            // strings. "0x78000" and "32768" become "0x78000" and "0x8000", and callers parse them
            // back with String2UInt32.
            str_start = str_size = "";

            uint start;
            try
            {
                if (in_start.ToUpper().StartsWith("0X"))
                    start = System.UInt32.Parse(in_start.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier);
                else
                    start = UInt32.Parse(in_start);
            }
            catch (Exception)
            {
                // Negative, overflowing or non-numeric input all end here; the usage line is
                // followed by the offending word.
                errmsg = usage + "\n" + in_start + " : wrong format, please use 0x[0-9a-zA-z]* for hex, and [0-9]* for decimal.";
                return false;
            }

            uint size;
            try
            {
                if (in_size.ToUpper().StartsWith("0X"))
                    size = System.UInt32.Parse(in_size.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier);
                else
                    size = UInt32.Parse(in_size);
            }
            catch (Exception)
            {
                errmsg = usage + "\n" + in_size + " : wrong format, please use 0x[0-9a-zA-z]* for hex, and [0-9]* for decimal.";
                return false;
            }

            str_start = string.Format("0x{0:X}", start);
            str_size = string.Format("0x{0:X}", size);

            return true;
        }

        /// <summary>
        /// Confirms the device exists and opens the DUT UART with the global baud rate and
        /// flow-control setting. If a chip type was set explicitly, it also sets the ROM version
        /// and, when enabled, the secure-debug PEM. Without an explicit chip it warns and still
        /// returns Success, so callers that need a chip type check it themselves. A UART failure is
        /// returned as UnknownCommand, which makes ExecuteCommand print the general summary.
        /// </summary>
        static public CommandStatus init_device(ushort device_id)
        {
            // APT <DevId> UART OPEN <baud> <on|off> - Open DUT UART
            if (!AtmMeasure.is_device_exist(device_id))
            {
                return CommandStatus.DeviceNotFound;
            }

            if (!AtmMeasure.PrisaRenBoardInit(device_id, ATM_ROLE.DUT, CliGlobalValue.Inst.baudrate, CliGlobalValue.Inst.uart_hard_flowcontrol))
            {
                Console.Write("Init DUT board's UART failed.");
                return CommandStatus.UnknownCommand;
            }

            if (!CliGlobalValue.Inst.is_explicit_chip)
            {
                MPLoggerService.LOG(device_id).Warn("No explicit device IC type, please set chip type.");
                return CommandStatus.Success;
            }

            // IC type
            if (AtmMeasure.Atm_SetRomVersion(device_id, CliGlobalValue.Inst.rom_version) == 0)
            {
                const string set_chip_type_err_msg = "Set device chip type failed.";
                MPLoggerService.LOG(device_id).Error(set_chip_type_err_msg);
                Console.WriteLine(set_chip_type_err_msg);
                return CommandStatus.Fail;
            }

            MPLoggerService.LOG(device_id).Info("Set device chip type to {0}", CliGlobalValue.Inst.rom_version);

            // Secure debug
            if (CliGlobalValue.Inst.secure_debug.is_using_secure_debug)
            {
                // The PEM file goes to the CLib instance resolved through DI.DIMgr. Its result is
                // not checked, and only the log records which file was used.
                DI.DIMgr.get<CLib>().SetSecureDebugPem(device_id, CliGlobalValue.Inst.secure_debug.pemfile);
                MPLoggerService.LOG(device_id).Info("Using secure debug PEM: {0}", CliGlobalValue.Inst.secure_debug.pemfile);
            }

            return (CommandStatus.Success);
        }
        /// <summary>
        /// The AG presence check and UART setup take no device id. device_id only chooses which log
        /// receives the messages.
        /// </summary>
        public static CommandStatus init_ag(ushort device_id)
        {
            if (!AtmMeasure.is_aptag_exist())
            {
                return CommandStatus.DeviceNotFound;
            }

            if (!AtmMeasure.AtmAgBoardInit(CliGlobalValue.Inst.ag_baudrate, CliGlobalValue.Inst.ag_uart_hard_flowcontrol))
            {
                Console.Write("Init AG board's UART failed.");
                return CommandStatus.UnknownCommand;
            }

            // In the case explicit AG IC whatever, need not to set AG rom_version.
            if (!CliGlobalValue.Inst.is_explicit_ag_chip)
            {
                MPLoggerService.LOG(device_id).Warn("No explicit AG IC type, please set chip type.");
                return (CommandStatus.Success);
            }
            if (AtmMeasure.Atm_SetAgRomVersion(CliGlobalValue.Inst.ag_rom_version) == 0)
            {
                const string set_chip_type_err_msg = "Set AG chip type failed.";
                MPLoggerService.LOG(device_id).Error(set_chip_type_err_msg);
                Console.WriteLine(set_chip_type_err_msg);
                return CommandStatus.Fail;
            }

            MPLoggerService.LOG(device_id).Info("Set AG chip type to {0}", CliGlobalValue.Inst.ag_rom_version);
            return (CommandStatus.Success);
        }
        /// <summary>
        /// Handles every "APT ..." line. DISC is checked before any device id is parsed. Otherwise
        /// the line gets a per-device log target and native log callback, then goes to subcmd_mp
        /// for MP and to subcmd_agdut for every other word. The outcome is logged as a success or
        /// failed line around the result.
        /// </summary>
        public static CommandStatus cmd_apt(string[] full_args, ref string err_msg)
        {
            if (full_args.Length < 2)
            {
                return CommandStatus.InvalidParameter;
            }

            // APT DISC - Discover all APT boards
            if (full_args[1].ToUpper() == "DISC")
            {
                return subcmd_disc(full_args, ref err_msg);
            }
            // Redirect APT.log to current log.
            ushort device_id = String2UInt16(full_args[1]);
            // The DevID is padded to four digits, so 16 names the log "(0016)".
            string device_id_str = string.Format("({0:d4})", device_id);
            FileTarget log_target = MPLoggerService.GetCliNLogLogger(device_id_str);
            // The native log callbacks and the debug level are registered again on every APT
            // command, just as ExecuteCommand registers them for the "main" log.
            AtmMeasure.PrisaRenMiscLogCbReg(new LogDelegate(CliCmd_APT.log_cb), new WLogDelegate(CliCmd_APT.log_cb));
            AtmMeasure.PrisaRenMiscLogLevelSet(Level.ATM_LOG_LV_DEBUG);

            MPLoggerService.AddNLogLogger(device_id, log_target);
            MPLoggerService.LOG(device_id_str).Info("===== CMD APT: [" + string.Join(",", full_args.Skip(1)) + "] =====");

            ushort Devid = 0;
            if (!UInt16.TryParse(full_args[1], out Devid))
            {
                return CommandStatus.InvalidParameter;
            }

            CommandStatus ret;

            // Only MP is matched here. AG, DUT and any unknown word all go to subcmd_agdut, which
            // treats every word other than AG as DUT.
            switch (full_args[2].ToUpper())
            {
                case "MP":
                    ret = subcmd_mp(Devid, full_args, ref err_msg);
                    break;

                default:
                    ret = subcmd_agdut(Devid, full_args, ref err_msg);
                    break;
            }
            if (ret == CommandStatus.Success)
            {
                // Arguments after APT are joined with commas, so "APT 16 DUT RESET" logs
                // "[16,DUT,RESET] success".
                MPLoggerService.LOG(device_id_str).Info("===== CMD APT: [" + string.Join(",", full_args.Skip(1)) + "] success =====");
            }
            else
            {
                MPLoggerService.LOG(device_id_str).Error("===== CMD APT: [" + string.Join(",", full_args.Skip(1)) + "] failed =====");
            }
            return ret;
        }
        /// <summary>
        /// Rescans the connected boards, prints the count and each DevID, and returns Success even
        /// when no board is found.
        /// </summary>
        public static CommandStatus subcmd_disc(string[] args, ref string err_msg)
        {
            ushort[] DevIdArray = AtmMeasure.refresh_device_list();
            Console.Write(string.Format("Find {0} APT/DL board(s).\n", DevIdArray.Length));
            foreach (int DevId in DevIdArray)
                Console.Write((string.Format(" Board DevID: {0}.\n", DevId)));

            if (DevIdArray.Length != 0)
            {
                last_disc_cmd_first_device = DevIdArray[0];
                // Only the first discovered DevID is compared with 32768 to decide whether the
                // driver hint is printed.
                if (last_disc_cmd_first_device > 32768)
                {
                    Console.WriteLine("Please install MFx driver");
                }
            }
            return (CommandStatus.Success);
        }

        /// <summary>
        /// args[0] is the role word after "APT &lt;DevID&gt;", args[1] the operation and args[2]
        /// onward its parameters. Any role word other than AG means DUT, so "APT 16 FOO RESET"
        /// resets the DUT. The device must exist before the role is chosen.
        /// </summary>
        public static CommandStatus subcmd_agdut(ushort devid, string[] full_args, ref string err_msg)
        {

            if (full_args.Length < 3)
            {
                return CommandStatus.InvalidParameter;
            }
            string[] args = full_args.Skip(2).ToArray();

            bool ret = false;

            if (!AtmMeasure.is_device_exist(devid))
            {
                return CommandStatus.DeviceNotFound;
            }

            ATM_ROLE role;
            if (args[0].ToUpper() == "AG")
            {
                if (AtmMeasure.PrisaRenBoardCheckType(devid) == ATM_BOARD_TYPE.ATM_BOARD_ATMAPT)
                {
                    role = ATM_ROLE.APTP_AG;
                }
                else
                {
                    role = ATM_ROLE.AG;
                }
            }
            else
            {
                role = ATM_ROLE.DUT;
            }
            // Only the plain AG role goes through init_ag. On an ATMAPT board the AG word yields
            // APTP_AG, so that board is initialised through init_device with the DUT settings.
            if (role != ATM_ROLE.AG)
            {
                CommandStatus err_ret = init_device(devid);
                if (err_ret != CommandStatus.Success)
                    return err_ret;
            }
            else
            {
                CommandStatus err_ret = init_ag(devid);
                if (err_ret != CommandStatus.Success)
                    return err_ret;
            }

            // With only the role word, the full DUT usage is returned. An unrecognised operation
            // falls to the default case with ret false and ends as Fail without a message.
            if (args.Length > 1)
                switch (args[1].ToUpper())
                {
                    #region ROM_VERSION block
                    case "ROM_VERSION":
                        {
                            if (role != ATM_ROLE.DUT)
                            {
                                Console.Write("ROM version command only support DUT");
                                return CommandStatus.UnknownCommand;
                            }

                            ROM_VERSION dev_rom_version;
                            string dev_rom_version_str = "Cannot get ROM";
                            bool is_detected;
                            // ret keeps the library's result and decides the command status. The
                            // printed text, however, depends only on what dev_rom_version holds
                            // afterwards.
                            ret = AtmMeasure.AtmChipRomVersion(devid, out dev_rom_version, out is_detected, true, false);

                            // The enum value is mapped to its Description attribute by reflection.
                            // A value not named in ROM_VERSION has a numeric ToString, GetField
                            // returns null, and "Cannot get ROM" is printed.
                            FieldInfo fi = dev_rom_version.GetType().GetField(dev_rom_version.ToString());
                            if (fi != null)
                            {
                                Object[] attrs = fi.GetCustomAttributes(typeof(DescriptionAttribute), true);
                                if (attrs != null && attrs.Length > 0)
                                {
                                    dev_rom_version_str = ((DescriptionAttribute)attrs[0]).Description;
                                }
                            }

                            Console.Write("ROM version: {0}\n", dev_rom_version_str);

                        }
                        break;
                    #endregion

                    #region VERSION.
                    case "VERSION":
                        {
                            if (!check_explicit_chip(devid, role))
                            {
                                return CommandStatus.Fail;
                            }
                            // Starts as ATM_CHIP_UNKNOW and is printed even when the read fails.
                            M2_VERSION dev_version = M2_VERSION.ATM_CHIP_UNKNOW;
                            ret = AtmMeasure.PrisaRenMiscChipVerGet(devid, role, ref dev_version);
                            Console.WriteLine(string.Format("{0} version is {1}", role, dev_version));
                        }
                        break;
                    #endregion

                    #region RESET
                    case "RESET":
                        {
                            if (!check_explicit_chip(devid, role))
                            {
                                return CommandStatus.Fail;
                            }
                            ret = AtmMeasure.PrisaRenBoardReset(devid, role);
                        }
                        break;
                    #endregion

                    #region GAIN
                    case "GAIN":
                        {
                            if (!check_explicit_chip(devid, role))
                            {
                                return CommandStatus.Fail;
                            }
                            // gain array is different, pick the max of the chip
                            byte MaxGain = 11;
                            // ATM2/ATM3 (x1x) caps the gain index at 7. Every other ROM caps it at 11. The
                            // choice comes from the globally set rom_version, not from the board
                            // being addressed.
                            switch (CliGlobalValue.Inst.rom_version)
                            {
                                case ROM_VERSION.Sydney2_3:
                                    MaxGain = 7;
                                    break;
                            }
                            
                            byte g_idx;
                            // byte.TryParse accepts only decimal, so "0x05" is rejected here
                            // although String2Byte would accept it. Both rejection paths break
                            // with ret false, giving Fail; "GAIN 9" with the Sydney2_3 ROM, for
                            // example, prints "invalid should be 0~7".
                            if (!byte.TryParse(args[2], out g_idx))
                            {
                                Console.WriteLine("Arg #2 \"" + args[2] + "\" is " + string.Format("invalid should be 0~{0}", MaxGain));
                                break;
                            }

                            if (g_idx > MaxGain)
                            {
                                Console.WriteLine("Arg #2 \"" + args[2] + "\" is " + string.Format("invalid should be 0~{0}", MaxGain));
                                break;
                            }
                            ret = AtmMeasure.PrisaRenUnitRfTxGainSet(devid, role, g_idx);
                        }
                        break;
                    #endregion

                    #region CAP
                    // CAP SET    <value>
                    // CAP GET
                    case "CAP":
                        {
                            if (!check_explicit_chip(devid, role))
                            {
                                return CommandStatus.Fail;
                            }
                            if (args.Length < 3)
                            {
                                err_msg = CMD_DUTAG_CAP_SET + "\n" + CMD_DUTAG_CAP_GET;
                                return CommandStatus.InvalidParameter;
                            }
                            // Counting the role word, SET needs exactly four words: role, CAP,
                            // SET, value. GET accepts extra trailing words. String2Byte keeps only
                            // the low byte, so "0x1FF" writes 0xFF.
                            if (args[2].ToUpper() == "SET" && args.Length == 4)
                            {
                                byte cap_val = String2Byte(args[3]);
                                ret = AtmMeasure.PrisaRenUnitCalWrite(devid, role, cap_val);
                            }
                            else if (args[2].ToUpper() == "GET")
                            {
                                byte val = 0;
                                ret = AtmMeasure.PrisaRenUnitCalRead(devid, role, ref val);
                                if (ret)
                                {
                                    Console.WriteLine(string.Format("CAP is {0}", val));
                                }
                            }
                            else
                            {
                                err_msg = CMD_DUTAG_CAP_SET + "\n" + CMD_DUTAG_CAP_GET;
                                return CommandStatus.InvalidParameter;
                            }
                        }
                        break;
                    #endregion

                    #region GADC_GET
                    case "GADC_GET":
                        {
                            if (!check_explicit_chip(devid, role))
                            {
                                return CommandStatus.Fail;
                            }
                            if (args.Length < 4)
                            {
                                err_msg = CMD_DUTAG_GADC_SENSE;
                                return CommandStatus.InvalidParameter;
                            }

                            // args[2] is the channel and args[3] the <gext> word from the usage,
                            // stored as sample. The conversion is started first, and voltage, raw
                            // value and CALI are read only if the start succeeded.
                            byte channel = String2Byte(args[2]);
                            byte sample = String2Byte(args[3]);

                            ret = AtmMeasure.PrisaRenMiscGadcChStart(devid, role, channel, sample);
                            if (ret)
                            {
                                float volt = 0;
                                Int16 raw = 0;
                                uint cali = 0;
                                ret = AtmMeasure.PrisaRenMiscGadcChResultGet(devid, role, channel, ref volt, ref raw, ref cali);
                                if (ret)
                                {
                                    Console.WriteLine(string.Format("[ch{0}] volt, raw, CALI = {1}, {2}, 0x{3:X}", channel, volt, raw, cali));
                                }
                            }
                        }
                        break;
                    #endregion

                    #region GADC_CALI
                    case "GADC_CALIBRATE":
                        {
                            if (!check_explicit_chip(devid, role))
                            {
                                return CommandStatus.Fail;
                            }
                            if (args.Length < 4)
                            {
                                err_msg = CMD_DUTAG_GADC_CALI;
                                return CommandStatus.InvalidParameter;
                            }
                            byte channel = String2Byte(args[2]);
                            byte sample = String2Byte(args[3]);
                            float volt = MPConst.DEFAULT_CALIBRATION_VOLT;
                            float ratio = MPConst.DEFAULT_CALIBRATION_RATIO;
                            // The voltage and ratio override the MPConst defaults only when both
                            // are given; a single extra word leaves both defaults. String2Float
                            // returns 0 for text it cannot parse.
                            if (args.Length == 6)
                            {
                                volt = String2Float(args[4]);
                                ratio = String2Float(args[5]);
                            }

                            ret = AtmMeasure.PrisaRenMiscGadcCaliSetting(devid, role, volt, ratio);

                            if (ret)
                            {
                                // The result is read only after a successful start and a 10 ms
                                // pause. The pause also happens when the start failed.
                                ret = AtmMeasure.PrisaRenMiscGadcCaliStart(devid, role, channel, sample);
                                System.Threading.Thread.Sleep(10);
                                if (ret)
                                {
                                    uint cali = 0;
                                    ret = AtmMeasure.PrisaRenMiscGadcCaliResultGet(devid, role, channel, ref cali);
                                    if (ret)
                                    {
                                        Console.WriteLine(string.Format("[ch{0}] new CALI = 0x{1:X}", channel, cali));
                                    }
                                }
                            }
                        }
                        break;
                    #endregion

                    #region IO
                    // IO SET    <io> 0/1
                    // IO GET    <io>
                    case "IO":
                        {
                            if (!check_explicit_chip(devid, role))
                            {
                                return CommandStatus.Fail;
                            }
                            if (args.Length < 3)
                            {
                                err_msg = CMD_DUTAG_IO_SET + "\n" + CMD_DUTAG_IO_GET;
                                return CommandStatus.InvalidParameter;
                            }
                            // SET and SETUP need the io number and a value, so at least five words
                            // counting the role. GET needs only the io number, so at least four.
                            var io_ctrl = ATM_IO_CTL.SET;
                            if (args[2].ToUpper() == "SET")
                            {
                                io_ctrl = ATM_IO_CTL.SET;
                            }
                            else if (args[2].ToUpper() == "SETUP")
                            {
                                io_ctrl = ATM_IO_CTL.SETUP;
                            }
                            else if (args[2].ToUpper() == "GET")
                            {
                                io_ctrl = ATM_IO_CTL.GET;
                            }
                            else
                            {
                                err_msg = CMD_DUTAG_IO_SET + "\n" + CMD_DUTAG_IO_GET;
                                return CommandStatus.InvalidParameter;
                            }
                            if ((io_ctrl == ATM_IO_CTL.GET && args.Length < 4) || (io_ctrl != ATM_IO_CTL.GET && args.Length < 5))
                            {
                                err_msg = CMD_DUTAG_IO_SET + "\n" + CMD_DUTAG_IO_GET;
                                return CommandStatus.InvalidParameter;
                            }

                            byte io = String2Byte(args[3]);
                            byte out_val = 0;
                            if (io_ctrl != ATM_IO_CTL.GET)
                            {
                                out_val = String2Byte(args[4]);
                            }
                            // out_val goes in by reference: it carries the value to drive for SET
                            // and SETUP, and it receives the pin state for GET.
                            ret = AtmMeasure.PrisaRenMiscIoCtrl(devid, role, io_ctrl, io, ref out_val);

                            if (io_ctrl == ATM_IO_CTL.GET && ret)
                            {
                                Console.WriteLine(string.Format("GPIO {0} is {1}", io, out_val));
                            }
                        }
                        break;
                    #endregion
                    #region FLASH
                    case "FLASH":
                        // A FLASH type word is required. Only the DUT role is handled; with the AG
                        // word the switch is skipped, ret stays false, and the command returns
                        // Fail without a message.
                        if (args.Length < 3)
                        {
                            err_msg = CMD_DUT_FLASH_USAGE + "\n Please specify FLASH type = (RAM|FW|NVDS|BOTH|POTP|OTP|N32C|VFW|PFLASH)";
                            return CommandStatus.InvalidParameter;
                        }
                        if (role == ATM_ROLE.DUT)
                        {

                            switch (args[2].ToUpper())
                            {
                                #region case RAM.
                                case "RAM":
                                    {
                                        ROM_VERSION devc_rom_version;
                                        bool detected;
                                        // The ROM version is read before anything else. If that
                                        // read fails, the command ends as Fail before the file
                                        // arguments are examined.
                                        ret = AtmMeasure.AtmChipRomVersion(devid, out devc_rom_version, out detected, true, false);
                                        if (ret == false)
                                        {
                                            break;
                                        }
                                        RamCodeInfo ram_info = new RamCodeInfo();

                                        #region args version
                                        // When a path is given, the start address is mandatory and
                                        // must be plain decimal, because UInt32.Parse takes no
                                        // "0x". Without a path, only ATM2/ATM3 (x0x, x1x) chips fall
                                        // back to the default test code.
                                        if (args.Length >= 4)
                                        {
                                            ram_info.path = args[3];
                                            if (args.Length < 5)
                                            {
                                                err_msg += "Please type in RAM code start address!";
                                                ret = false;
                                                break;
                                            }
                                            ram_info.program_address = UInt32.Parse(args[4]);

                                        }
                                        #endregion
                                        #region console version
                                        else
                                        {
                                            if (devc_rom_version != ROM_VERSION.Sydney2_2 && devc_rom_version != ROM_VERSION.Sydney2_3)
                                            {
                                                err_msg = "Please type in the filepath and start address";
                                                ret = false;
                                                break;
                                            }
                                            // The default RAM code is looked up under the x1x
                                            // description for both x0x and x1x chips.
                                            string description = AttributeUtils.GetDescription(ROM_VERSION.Sydney2_3);
                                            // The default RAM code is found in
                                            // CliXmlSetting.Inst.test_code_map, keyed by the
                                            // Description text of ROM_VERSION.Sydney2_3. If the
                                            // setting file has no such entry, the command fails
                                            // with a message.
                                            if (CliXmlSetting.Inst.test_code_map.ContainsKey(description) == false)
                                            {
                                                err_msg = "No default test ram code in the setting file.";
                                                ret = false;
                                                break;
                                            }
                                            TestCodeDescriptor default_code = CliXmlSetting.Inst.test_code_map[description];
                                            ram_info.path = default_code.filepath;
                                            ram_info.program_address = default_code.program_address;

                                        }
                                        #endregion
                                        ret = AtmMeasure.PrisaRenRamFwProgram(devid, ram_info);
                                        if (ret == false) { err_msg = "Program RAM code fail."; }
                                    }
                                    break;
                                #endregion

                                #region case ERASE.
                                case "ERASE":
                                    {
                                        // The words are role, FLASH, ERASE, addr, size. Three or
                                        // four words give specific "missing" messages. More than
                                        // five words skip the erase, leaving ret false and giving
                                        // Fail.
                                        if (args.Length == 3)
                                        {
                                            err_msg = CMD_DUT_FALSH_ERASE_USAGE + "\n<addr> <size> missing.";
                                            return CommandStatus.InvalidParameter;
                                        }
                                        if (args.Length == 4)
                                        {
                                            err_msg = CMD_DUT_FALSH_ERASE_USAGE + "\n<size> missing.";
                                            return CommandStatus.InvalidParameter;
                                        }
                                        string start = null;
                                        string size = null;
                                        if (args.Length == 5)
                                        {
                                            if (!get_addr_pair(CMD_DUT_FALSH_ERASE_USAGE, args[3], args[4], out start, out size, ref err_msg))
                                            {
                                                return CommandStatus.InvalidParameter;
                                            }
                                            // get_addr_pair has already normalised both values to
                                            // hex strings, so String2UInt32 parses them back:
                                            // "4096" becomes "0x1000" and then 4096.
                                            ret = AtmMeasure.PrisaRenFlashErase(devid, String2UInt32(start), String2UInt32(size));
                                        }


                                    }
                                    break;
                                #endregion
                                #region case VFW.
                                // FLASH VFW elf (0x600000)
                                case "VFW":
                                    {
                                        if (args.Length < 4)
                                        {
                                            err_msg = CMD_DUT_FLASH_VFW_USAGE + "\n<fw file> parameter missing.";
                                            return CommandStatus.InvalidParameter;
                                        }
                                        string firmware_pathname = args[3];
                                        if (!File.Exists(firmware_pathname))
                                        {
                                            err_msg = firmware_pathname + " not found";
                                            return CommandStatus.FileNotFound;
                                        }

                                        string start = null;
                                        string size = null;
                                        if (args.Length == 5)
                                        {
                                            // Only the address is wanted here. A size of "0" is
                                            // passed so the shared parser can be reused, and the
                                            // resulting size is discarded. Without a fifth word,
                                            // or with more words, address 0 is used.
                                            if (!get_addr_pair(CMD_DUT_FLASH_VFW_USAGE, args[4], "0", out start, out size, ref err_msg))
                                            {
                                                return CommandStatus.InvalidParameter;
                                            }
                                        }
                                        if (start != null)
                                            ret = DI.DIMgr.get<CLib>().PrisaRenFlashFwValidate(devid, firmware_pathname, String2UInt32(start));
                                        else
                                            ret = DI.DIMgr.get<CLib>().PrisaRenFlashFwValidate(devid, firmware_pathname, 0);
                                    }
                                    break;
                                #endregion
                                #region case NVDS.
                                // FLASH NVDS nvds.file (0x78000  0x8000)
                                // FLASH NVDS nvds.file
                                case "NVDS":
                                    {
                                        DateTime begin = DateTime.Now;
                                        #region init nvds path

                                        // With no file argument, the fixed default path under
                                        // C:\BelrelinMP\fw is used.
                                        string pathname = args.Length == 3 ?
                                            "C:\\BelrelinMP\\fw\\flash_nvds.bin" :
                                            args[3];
                                        if (!File.Exists(pathname))
                                        {
                                            err_msg = pathname + " not found";
                                            return CommandStatus.FileNotFound;
                                        }
                                        #endregion

                                        // The source file is loaded with the flash/RRAM loader and
                                        // rewritten through ToTmpFile with a null name. The path
                                        // that call returns is the file actually programmed.
                                        NVDSFile nvds = NVDSFile.load_flash_rram_nvds_file(pathname);
                                        string filename = nvds.ToTmpFile(null, 0);

                                        // Five words means an address without a size. Six words
                                        // gives both, and any other count uses 0x78000 with a size
                                        // of 0x8000 (32768 bytes). The temporary file has already
                                        // been written when this check runs.
                                        if (args.Length == 5)
                                        {
                                            err_msg = CMD_DUT_FLASH_NVDS_USAGE + "\n<nvds max size> missing.";
                                            return CommandStatus.InvalidParameter;
                                        }

                                        string start = null;
                                        string size = null;
                                        if (args.Length == 6)
                                        {
                                            if (!get_addr_pair(CMD_DUT_FLASH_NVDS_USAGE, args[4], args[5], out start, out size, ref err_msg))
                                            {
                                                return CommandStatus.InvalidParameter;
                                            }
                                        }
                                        if (start != null)
                                            ret = DI.DIMgr.get<CLib>().PrisaRenFlashNvdsProgram(devid, filename, String2UInt32(start), String2UInt32(size));
                                        else
                                            ret = DI.DIMgr.get<CLib>().PrisaRenFlashNvdsProgram(devid, filename, 0x78000u, 0x8000u);
                                    }
                                    break;
                                #endregion
                                #region case PNVDS.
                                // FLASH PNVDS nvds.file (0x78000  0x8000)
                                // FLASH PNVDS nvds.file
                                case "PNVDS":
                                    {
                                        // PNVDS reads NVDS data from the device into the named
                                        // file, so the file does not have to exist beforehand.
                                        // Address and size rules match the NVDS case.
                                        string NvdsFile = args.Length == 3 ?
                                            "C:\\BelrelinMP\\fw\\flash_nvds.bin" :
                                            args[3];

                                        if (args.Length == 5)
                                        {
                                            err_msg = CMD_DUT_FLASH_PNVDS_USAGE + "\n<nvds max size> missing.";
                                            return CommandStatus.InvalidParameter;
                                        }

                                        string start = null;
                                        string size = null;
                                        if (args.Length == 6)
                                        {
                                            if (!get_addr_pair(CMD_DUT_FLASH_PNVDS_USAGE, args[4], args[5], out start, out size, ref err_msg))
                                            {
                                                return CommandStatus.InvalidParameter;
                                            }
                                        }
                                        if (start != null)
                                            ret = AtmMeasure.PrisaRenFlashNvdsPull(devid, NvdsFile, String2UInt32(start), String2UInt32(size));
                                        else
                                            ret = AtmMeasure.PrisaRenFlashNvdsPull(devid, NvdsFile, 0x78000u, 0x8000u);
                                    }
                                    break;
                                #endregion
                                #region case OTP.
                                // FLASH OTP filename
                                case "OTP":
                                    {
                                        // The OTP file must exist. A missing file returns
                                        // FileNotFound without a message. PrisaRenOtpProgram
                                        // returns a result and a message, and the message is kept
                                        // only on failure.
                                        if (args.Length < 4)
                                        {
                                            err_msg = CMD_DUT_FLASH_OTP_USAGE + "\n<file> missing";
                                            return CommandStatus.InvalidParameter;
                                        }
                                        string filename = args[3];
                                        if (!File.Exists(filename))
                                        {
                                            return CommandStatus.FileNotFound;
                                        }


                                        var write_result = AtmMeasure.PrisaRenOtpProgram(devid, filename);
                                        ret = write_result.ret;
                                        if (write_result.ret == false) { err_msg = write_result.msg; }

                                        break;
                                    }
                                #endregion
                                #region case POTP.
                                // FLASH POTP filename
                                case "POTP":
                                    {
                                        // POTP reads the device OTP into the named file, so that
                                        // file is not checked for existence.
                                        if (args.Length < 4)
                                        {
                                            err_msg = CMD_DUT_FLASH_OTP_USAGE + "\n<file> missing";
                                            return CommandStatus.InvalidParameter;
                                        }
                                        string filename = args[3];

                                        ret = AtmMeasure.PrisaRenOtpPull(devid, filename);
                                        break;
                                    }
                                // NSWD and N32C read no further words; each programs the single
                                // OTP hardware bit named by its enum value.
                                case "NSWD":
                                    {
                                        ret = AtmMeasure.PrisaRenOtpProgramHwBits(devid, OTP_HW_BIT_INDEX.BIT_INDEX_OF_SWD_DISABLE);
                                        break;
                                    }
                                #endregion
                                #region case N32C.
                                case "N32C":
                                    {
                                        ret = AtmMeasure.PrisaRenOtpProgramHwBits(devid, OTP_HW_BIT_INDEX.BIT_INDEX_OF_NO_32KHZ_XTAL_ON_BOARD);
                                        break;
                                    }
                                #endregion
                                #region .
                                // An unknown FLASH type is echoed back after the flash usage.
                                default:
                                    err_msg = CMD_DUT_FLASH_USAGE + "\n" + args[2] + " : unrecognized command";
                                    return CommandStatus.InvalidParameter;
                                    #endregion
                            }
                        }
                        break;
                    #endregion FLASH
                    #region TEST
                    // args[2] is the test mode and everything after it is passed on. "APT 16 DUT
                    // TEST RX 1 19 3 31 1000", for example, gives TestRfRole the array {1, 19, 3,
                    // 31, 1000}. An unknown mode breaks out with ret false, giving Fail.
                    case "TEST":
                        {
                            if (!check_explicit_chip(devid, role))
                            {
                                return CommandStatus.Fail;
                            }
                            if (args[2].ToUpper() == "TX")
                            {
                                // APT <DevId> DUT TEST TX <PHY> <CHANNEL> <PACKET_TYPE> <PKT_LEN> <DURATION_MS>                                
                                return TestRfRole(args.Skip(3).ToArray(), devid, role, TX);
                            }
                            else if (args[2].ToUpper() == "CTX")
                            {
                                // APT <DevId> DUT TEST CTX <PHY> <CHANNEL> <PACKET_TYPE> <PKT_LEN>
                                return TestRfRole(args.Skip(3).ToArray(), devid, role, CTX);
                            }
                            else if (args[2].ToUpper() == "RX")
                            {
                                return TestRfRole(args.Skip(3).ToArray(), devid, role, RX);
                            }
                            else if (args[2].ToUpper() == "RSSI")
                            {
                                // APT <DevId> DUT TEST RSSI
                                return TestRfRole(args.Skip(3).ToArray(), devid, role, RSSI);
                            }
                            else if (args[2].ToUpper() == "END")
                            {
                                return TestRfRole(args.Skip(3).ToArray(), devid, role, END);
                            }
                            else if (args[2].ToUpper() == "ADV")
                            {
                                return TestADV(args.Skip(3).ToArray(), devid, role);
                            }
                            else if (args[2].ToUpper() == "WURX")
                            {
                                return TestWuRx(args.Skip(3).ToArray(), devid, role);
                            }
                        }
                        break;
                    #endregion
                    #region LOG
                    case "LOG":
                        // Enables the DUT firmware log for this device; the call is made for
                        // either role word.
                        ret = AtmMeasure.PrisaRenMiscDutFwLogEn(devid, true);
                        break;
                    #endregion
                    #region UART
                    case "UART":
                        switch (args[2].ToUpper())
                        {
                            // MUX needs exactly seven words: role, UART, MUX and the Tx, Rx, Cts
                            // and Rts pin numbers.
                            case "MUX":
                                if (args.Length != 7)
                                {
                                    err_msg = CMD_DUT_UART_MUX_USAGE;
                                    return CommandStatus.InvalidParameter;
                                }
                                ret = AtmMeasure.PrisaRenMiscDutUartSetPin(devid, String2Byte(args[3]), String2Byte(args[4]), String2Byte(args[5]), String2Byte(args[6]));
                                if (!ret) { err_msg = "Set pin mux failed;"; }
                                break;
                            case "RX_ENABLE":
                                {
                                    // Atm_MpSetUartRxEnable returning 1 counts as success; any
                                    // other value is a failure.
                                    ret = AtmMeasure.Atm_MpSetUartRxEnable(devid) == 1;
                                    if (!ret) { err_msg = "Set UART Rx enable failed;"; }
                                    break;
                                }
                            default:
                                err_msg = CMD_DUT_UART_USAGE;
                                return CommandStatus.InvalidParameter;
                        }
                        break;
                    #endregion

                    default:
                        break;
                }
            else
            {
                err_msg = CMD_DUT_USAGE;
                return CommandStatus.InvalidParameter;
            }
            // Operations that ran to the end of the switch report Success or Fail from the last
            // library result.
            return ret ? CommandStatus.Success : CommandStatus.Fail;
        }
        #endregion
        /// <summary>
        /// For the DUT role it requires an explicit device chip, and for the AG role an explicit AG
        /// chip. Every other role, including APTP_AG, passes. AG errors are logged under device 0.
        /// </summary>
        private static bool check_explicit_chip(ushort devid, ATM_ROLE role)
        {
            if (role == ATM_ROLE.DUT)
            {
                if (!CliGlobalValue.Inst.is_explicit_chip)
                {
                    MPLoggerService.LOG(devid).Error("No explicit IC type, please set chip type.");
                    return false;
                }
            }
            else if (role == ATM_ROLE.AG)
            {
                if (!CliGlobalValue.Inst.is_explicit_ag_chip)
                {
                    MPLoggerService.LOG(0).Error("No explicit AG IC type, please set chip type.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// initializes the command tasks and builds the usage texts
        /// </summary>
        public static void InitCli()
        {
            // InitCliTask registers the task commands that ExecuteCommandBody tries before the
            // built-in switch. The usage texts below must be assembled before any help or error
            // text is printed; until then they are null.
            CliCmdRunner.Inst.InitCliTask();

            // The DUT FLASH usage combines the local strings with the CMD constants of the CliCmd
            // classes, so task-runner commands appear in the same listing.
            CMD_DUT_FLASH_USAGE = CliCmd_APT_DUT_FLASH_DUMP_BIN.CMD +"\n"+
                                  CliCmd_APT_DUT_FLASH_CHIP_ERASE.CMD + "\n" +
                                  CliCmd_APT_DUT_FLASH_FW.CMD + "\n" +
                                  CMD_DUT_FLASH_NVDS_USAGE+"\n"+
                                  CliCmd_APT_DUT_FLASH_FW_BOTH.CMD + "\n" +
                                  CliCmd_APT_DUT_FLASH_MPREGION.CMD + "\n" +
                                  CliCmd_APT_DUT_FLASH_PMPREGION.CMD + "\n" +
                                  CliCmd_APT_DUT_FLASH_CHECK_PROTECTING.CMD + "\n" +
                                  CMD_DUT_FALSH_RAM_USAGE + "\n" +
                                  CMD_DUT_FLASH_OTP_USAGE + "\n" +
                                  CMD_DUT_FALSH_POTP_USAGE + "\n" +
                                  CMD_DUT_FALSH_N32C_USAGE + "\n" +
                                  CMD_DUT_FALSH_ERASE_USAGE + "\n" +
                                  CMD_DUT_FLASH_VFW_USAGE+"\n"+
                                  CMD_DUT_FLASH_PNVDS_USAGE;

            CMD_DUT_UART_USAGE = CMD_DUT_UART_MUX_USAGE + "\n" +
                                 CMD_DUT_UART_RX_ENABLE_USAGE;


            CMD_DUT_USAGE = CMD_DUT_FLASH_USAGE + "\n" +
                            CMD_DUT_UART_USAGE + "\n" +
                            CMD_DUTAG_TRX_USAGE + "\n" +
                            CMD_DUTAG_TRX_END + "\n" +
                            CMD_DUTAG_ADV_START + "\n" +
                            CMD_DUTAG_ADV_STOP + "\n" +
                            CMD_DUTAG_WURX_SEND_TX_PACKET + "\n" +
                            CMD_DUTAG_WURX_RESET_RX + "\n" +
                            CMD_DUTAG_WURX_CHECK_RX_COUNT + "\n" +
                            CMD_DUTAG_TRX_GAIN + "\n" +
                            CMD_DUTAG_DEV_RESET + "\n" +
                            CMD_DUTAG_VERSION + "\n" +
                            CMD_DUT_LOG + "\n" +
                            CMD_DUTAG_IO_SET + "\n" +
                            CMD_DUTAG_IO_GET + "\n" +
                            CMD_DUTAG_CAP_SET + "\n" +
                            CMD_DUTAG_CAP_GET + "\n" +
                            CliCmd_APT_DUT_PV.CMD + "\n" +
                            CliCmd_APT_DUT_GYRO_CALIBRATION.CMD + "\n" +
                            CliCmd_APT_DUT_GYRO_SELF.CMD + "\n" +
                            CMD_DUTAG_GADC_SENSE + "\n" +
                            CMD_DUTAG_GADC_CALI;

            // The AG listing is a subset of the DUT listing (no FLASH, UART, LOG, CAP or GADC
            // lines) plus CliCmd_APT_FtdiControl.
            CMD_AG_USAGE =
                CMD_DUTAG_TRX_USAGE + "\n" +
                CMD_DUTAG_TRX_END + "\n" +
                CMD_DUTAG_ADV_START + "\n" +
                CMD_DUTAG_ADV_STOP + "\n" +
                CMD_DUTAG_WURX_SEND_TX_PACKET + "\n" +
                CMD_DUTAG_WURX_RESET_RX + "\n" +
                CMD_DUTAG_WURX_CHECK_RX_COUNT + "\n" +
                CMD_DUTAG_TRX_GAIN + "\n" +
                CMD_DUTAG_DEV_RESET + "\n" +
                CMD_DUTAG_VERSION + "\n" +
                CMD_DUTAG_IO_SET + "\n" +
                CMD_DUTAG_IO_GET + "\n" +
                CliCmd_APT_FtdiControl.CMD;
            CMD_FILE_USAGE = CMD_FILE_NVDS_SHOW + "\n" +
                             CMD_FILE_NVDS_TAG_ADD + "\n" +
                             CMD_FILE_NVDS_BLANK + "\n" +
                             CliCmd_FILE_OTP_SET_CAP.CMD + "\n" +
                             CMD_FILE_NVDS_MERGE + "\n" +
                             CliCmd_FILE_ATM_SHOW.CMD + "\n" +
                             CliCmd_FILE_ATM_EXP_FW.CMD + "\n" +
                             CliCmd_FILE_ATM_EXP_NVDS.CMD + "\n";
            CMD_MP_USAGE = CMD_MP_TEST_PER + "\n" +
                            CMD_MP_TEST_FOS + "\n" +
                            CMD_MP_TEST_CAL + "\n" +
                            CMD_MP_TEST_ADV + "\n" +
                            CMD_MP_TEST_CONN;
            CMD_LOG_USAGE = CMD_LOG_REFRESH + "\n"
                            + CMD_LOG_FINISHED;
        }
        public static void StartCli()
        {

            int bufferSize = 1024;

            // The thread is created first, then the console handle is captured and Console.In is
            // replaced by a reader over standard input with a 1024-byte buffer. Only after that
            // does the loop start and InitCli run.
            cli = new Thread(new ThreadStart(CliLoop));
            ConsoleWindowHnd = GetConsoleWindow();
            var stdin = Console.OpenStandardInput(bufferSize);
            Console.SetIn(new StreamReader(stdin, Console.InputEncoding, false, bufferSize));
            cli.Start();
            InitCli();
        }
        public static void StopCli()
        {
            // The posted Return gives a blocked ReadLine an empty line. That splits to an empty
            // array, ExecuteCommand returns 0 for it, and CliLoop then sees isRunning false and
            // leaves.
            PostMessage(ConsoleWindowHnd, WM_KEYDOWN, VK_RETURN, 0);
            // Without a console window nothing wakes ReadLine, so the loop must not keep the
            // process alive.
            if (ConsoleWindowHnd == IntPtr.Zero && cli != null && cli.IsAlive)
                cli.IsBackground = true;
            isRunning = false;
        }
        /// <summary>
        /// Returns 0 for any text float.Parse rejects, so callers cannot tell "0" from bad input.
        /// </summary>
        public static float String2Float(string str)
        {
            float ret = 0;
            try
            {
                // this is impl-dependent conversion
                ret = float.Parse(str);
            }
            catch
            {

            }
            return ret;
        }
        /// <summary>
        /// convert a string to a byte
        /// </summary>
        public static byte String2Byte(string str)
        {
            // Only the low byte of the 32-bit value is kept: "0x1FF" gives 0xFF. "-1" fails the
            // unsigned parse and gives 0.
            return (byte)String2UInt32(str);
        }


        /// <summary>
        /// convert a string to UInt16.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static ushort String2UInt16(string str)
        {
            // Only the low 16 bits are kept: "70000" gives 4464.
            return (ushort)String2UInt32(str);
        }

        /// <summary>
        /// convert a string to UInt32.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static uint String2UInt32(string str)
        {
            // A 0x or 0X prefix selects hex; otherwise the text is decimal, where leading or
            // trailing spaces and a sign are allowed. Negative values, overflow, a bare "0x" and
            // non-numeric text all give 0.
            uint ret;
            if (str.ToUpper().StartsWith("0X"))
            {
                str = str.Substring(2);
                try
                {
                    ret = uint.Parse(str, System.Globalization.NumberStyles.HexNumber);
                }
                catch (Exception)
                {
                    ret = 0;
                }

            }
            else
            {
                try
                {
                    ret = uint.Parse(str, System.Globalization.NumberStyles.Integer);

                }
                catch (Exception)
                {
                    ret = 0;
                }
            }
            return ret;
        }


        /// <summary>
        /// convert a string to a sbyte
        /// </summary>
        public static sbyte String2SByte(string str)
        {
            // Only the low byte of the signed value is kept: "200" gives -56 and "0xFF" gives -1.
            return (sbyte)String2Int32(str);
        }

        /// <summary>
        /// convert a string to Int16.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static short String2Int16(string str)
        {
            return (short)String2Int32(str);
        }

        /// <summary>
        /// convert a string to Int32.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static int String2Int32(string str)
        {
            // A hex parse into int treats a full eight-digit value as two's complement, so
            // "0xFFFFFFFF" gives -1. Overflow and bad text give 0.
            int ret;
            if (str.ToUpper().StartsWith("0X"))
            {
                str = str.Substring(2);
                try
                {
                    ret = int.Parse(str, System.Globalization.NumberStyles.HexNumber);
                }
                catch (Exception)
                {
                    ret = 0;
                }

            }
            else
            {
                try
                {
                    ret = int.Parse(str, System.Globalization.NumberStyles.Integer);

                }
                catch (Exception)
                {
                    ret = 0;
                }
            }
            return ret;
        }
        /// <summary>
        /// Registers the "main" log target and the native log callbacks, runs the command, maps the
        /// status to an exit value (1 for Success, 0 otherwise), and prints the status between two
        /// banner lines. Usage text or device information is added for some statuses. Active
        /// devices are released after every non-empty command.
        /// </summary>
        public static int ExecuteCommand(string[] _args)
        {
            FileTarget log_target = MPLoggerService.GetCliNLogLogger("main");
            AtmMeasure.PrisaRenMiscLogCbReg(new LogDelegate(CliCmd_APT.log_cb), new WLogDelegate(CliCmd_APT.log_cb));
            AtmMeasure.PrisaRenMiscLogLevelSet(Level.ATM_LOG_LV_DEBUG);
            MPLoggerService.AddCliLogger("main", log_target);
            CommandStatus ret = CommandStatus.UnknownCommand;
            string err_msg = "";

            if (_args.Length == 0)
            {
                // An empty command returns 0 without printing or releasing devices, although the
                // logging setup above has already run.
                return 0;
            }

            ret = ExecuteCommandBody(_args, ref err_msg);

            int cmd_result = 0;

            switch (ret)
            {
                case CommandStatus.Success:
                    cmd_result = 1;
                    break;

                //bad result cases
                case CommandStatus.InvalidParameter:
                case CommandStatus.UnknownCommand:
                    // The failing command line comes first, then the specific message, then the
                    // general summary of command families.
                    err_msg = string.Join(" ", _args) + "\n\n" + err_msg + "\nUsage:\n\n" +
                        CMD_CLI_DESC +
                        CMD_DISC_DESC +
                        CMD_DUTAG_DESC +
                        CMD_MP_DESC +
                        CMD_FILE_DESC +
                        CMD_LOG_DESC +
                        CMD_HELP_DESC;
                    break;
                case CommandStatus.Fail://generic fail.
                    break;
                case CommandStatus.DeviceNotFound:
                    // The DevID is recovered from the raw words so the message names the device;
                    // when it cannot be found, 0 is shown.
                    ushort errDev = FindDeviceId(_args);
                    err_msg += "\n " + string.Format("Device {0} not found", errDev);
                    break;

                case CommandStatus.AgNotFound:
                    err_msg += "\n AG Board not found";
                    break;

                case CommandStatus.FileNotFound:
                    break;
                case CommandStatus.FileExist:
                    break;
            }
            Console.WriteLine("=====================================================================");
            // On Success any message left in err_msg is not printed; only the status name appears.
            if (string.IsNullOrEmpty(err_msg) || ret == CommandStatus.Success)
            {
                Console.WriteLine(string.Format("{0}", ret));
            }
            else
            {
                Console.WriteLine(string.Format("{0}:", ret));
                Console.WriteLine(err_msg ?? "");
            }
            Console.WriteLine("=====================================================================");
            AtmMeasure.release_active_devices();
            return cmd_result;
        }

        static ushort FindDeviceId(string[] args)
        {
            ushort ret;
            // The first word must be exactly "APT" in upper case, so "apt 16 ..." reports device 0
            // even though the dispatcher itself accepts lower case.
            if (args.Length >= 2 && args[0] == "APT" && (UInt16.TryParse(args[1], out ret)))
            {
               
                return ret;
            }
            return 0;
        }

        /// <summary>
        /// The task table runs first. Any status other than UnknownCommand, failures included, is
        /// final, and its message replaces err_msg. Only UnknownCommand falls through to the
        /// built-in switch.
        /// </summary>
        static CommandStatus ExecuteCommandBody(string[] args, ref string err_msg)
        {
            var ret = CliCmdRunner.Inst.run_tasks(args);
            if (ret.ret != CommandStatus.UnknownCommand)
            {
                err_msg = ret.msg;
                return ret.ret;
            }
            return execute_switch_base_command(args, ref err_msg);
        }

        private static CommandStatus execute_switch_base_command(string[] args, ref string err_msg)
        {
            // The first word is matched case-insensitively. An unmatched word returns
            // UnknownCommand, which ExecuteCommand answers with the general summary.
            switch (args[0].ToUpper())
            {
                #region exit
                case "EXIT":
                    return cmd_exit(args, ref err_msg);
                #endregion
                #region file
                case "FILE":
                    return cmd_file(args, ref err_msg);
                #endregion
                #region device
                case "APT":
                    return cmd_apt(args, ref err_msg);
                #endregion
                #region log
                case "LOG":
                    return cmd_log(args, ref err_msg);
                #endregion
                #region help
                case "HELP":
                    return cmd_help(args, ref err_msg);
                #endregion
                #region default
                default:
                    #endregion
                    return CommandStatus.UnknownCommand;
            }
        }

        public static void CliLoop()
        {
            // Each line is split on spaces only, with empty entries dropped, so "APT  16 DISC"
            // with a double space still gives three words, while tabs stay inside words. EXIT ends
            // the whole process through Environment.Exit rather than ending this loop.
            while (isRunning)
            {
                Console.Write("MP > ");
                // ReadLine returns null at end of input (or with no console at all); the loop ends.
                string input = Console.ReadLine();
                if (input == null)
                    break;

                // Split the string by space
                char[] split = { ' ' };
                string[] s = input.Split(split, StringSplitOptions.RemoveEmptyEntries);
                ExecuteCommand(s);
            }
        }

        public static void ShowCli(bool show)
        {
            // Visible records the requested state even when ConsoleWindowHnd is IntPtr.Zero and
            // there is no window to show or hide.
            Visible = show;
            ShowWindow(ConsoleWindowHnd, show ? SW_SHOW : SW_HIDE);
        }
    }
}
