/*
 * Handles the top-level APT token and the device ID after it, then gets that device ready in Run.
 * Run routes the measurement library's log output into NLog under a zero-padded device name, stops
 * with Fail if the device cannot be found, initialises the board from the shared XML settings, and
 * then applies the optional ROM version and secure-debug PEM held in the global CLI state. Run
 * uses the devid that a successful SetParameter stored.
 */
using Belrelin.MPTool;
using System;
using System.Linq;
using NLog;

namespace RennoDor.Source.CliTask
{
    [CliCmdDescAttribute("APT", null)]
    class CliCmd_APT : CliCmd_Base
    {
        /// <summary>
        /// Every token of the command, joined with commas (for example "APT,3,DUT"), used only in
        /// the banner line that Run logs.
        /// </summary>
        string full_param_str;
        public static string SYDNEY_2_3_VERSION_KEY_WORD = "x1x";

        public ushort devid { get; set; }

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            full_param_str = String.Join(",", param);

            ushort tmp_dev_id = 0;
            // With tokens {"APT","3",...} and arg_start_index 0, devid becomes 3 and parsing
            // resumes at index 2; the length test keeps the read inside the array.
            if (param.Length > arg_start_index + 1 && ushort.TryParse(param[arg_start_index + 1], out tmp_dev_id))
            {
                devid = tmp_dev_id;
                return new SetParamRetVar
                {
                    msg = "success",
                    ret = CommandStatus.Success,
                    next_task_start_index = arg_start_index + 2
                };
            }
            // If the DevID is missing or not a number, the result is UnknownCommand with no next
            // index, rather than InvalidParameter.
            return new SetParamRetVar { ret = CommandStatus.UnknownCommand };
        }

        /// <summary>
        /// Callback handed to the measurement library: it maps each library level to the matching
        /// NLog call on the logger named by the device ID, and any unmatched level is logged as
        /// Fatal; it returns true in every case.
        /// </summary>
        public static bool log_cb(AtmMeasure.Level level, int dev_id, string msg)
        {
            // For dev_id 7 this gives "(0007)", the same name Run builds, so library messages
            // reach the logger registered there.
            var dev_id_str = String.Format(String.Format("({0:d4})", dev_id));
            var logger = MPLoggerService.LOG(dev_id_str);
            if (level == AtmMeasure.Level.Log_Debug)
            {
                logger.Debug(msg);
            }
            else if (level == AtmMeasure.Level.Log_Info)
            {
                logger.Info(msg);
            }
            else if (level == AtmMeasure.Level.Log_Warn)
            {
                logger.Warn(msg);
            }
            else if (level == AtmMeasure.Level.Log_Error)
            {
                logger.Error(msg);
            }
            else
            {
                logger.Fatal(msg);
            }
            return true;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            ReturnVar<CommandStatus> ret = new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "no error"
            };

            var dev_id_str = String.Format("({0:d4})", devid);
            var cli_logger = MPLoggerService.GetCliNLogLogger(dev_id_str);
            // The same callback fills both slots, and the Debug level lets every library message
            // through; this is done before FindDevice so the messages of the later calls are
            // logged.
            AtmMeasure.PrisaRenMiscLogCbReg(log_cb, log_cb);
            AtmMeasure.PrisaRenMiscLogLevelSet(AtmMeasure.Level.Log_Debug);
            MPLoggerService.AddNLogLogger(devid, cli_logger);
            MPLoggerService.LOG(dev_id_str).Info("===== CMD APT: [" + full_param_str + "] =====");

            // An absent device ends the command before any board initialisation.
            if (AtmMeasure.FindDevice(devid) == false)
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "device not found";
                return ret;
            }

            // Baud rate and hardware flow control come from the shared XML settings, so every
            // device opened by this command uses the same UART setup.
            AtmMeasure.PrisaRenBoardInit(devid, CliXmlSetting.Inst.baudrate, CliXmlSetting.Inst.uart_hard_flowcontrol);

            // !!! Due to the VROM can't be read by mptool, it can't get ROM version information from chip
            // the -x and -f options are rely on -rv to indicate the UART speed and resetvector remapping is available
            if (CliGlobalValue.Inst.is_explicit_chip == true)
            {
                // A return of 0 counts as failure; this runs only when a chip was named explicitly
                // on the command line.
                if (AtmMeasure.Atm_SetRomVersion(devid, CliGlobalValue.Inst.rom_version) == 0)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Set ROM version failed";
                    return ret; 
                }
            }

            // ! must set the secure debug PEM after the board init
            if (CliGlobalValue.Inst.secure_debug.is_using_secure_debug == true)
            {
                AtmMeasure.SetSecureDebugPem(devid, CliGlobalValue.Inst.secure_debug.pemfile);
                MPLoggerService.LOG(dev_id_str).Info("Using secure debug PEM: {0}", CliGlobalValue.Inst.secure_debug.pemfile);
            }

            return ret;
        }
    }
}
