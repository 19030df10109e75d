/*
 * Implements the APT command, which takes a device id and prepares the hardware that its
 * sub-command needs. SetParameter parses and stores the id. Run registers log_cb, checks that the
 * runtime child derives from CliCmd_APT_SubCmdBase and confirms the device exists. It then picks
 * the FTDI and programming routers from the MFG driver state and calls init_dut and init_ag as the
 * child's flags request. Both init helpers read their settings from CliGlobalValue, and Run stops
 * at the first failing step and returns that step's status.
 */
using Belrelin.Common;
using Belrelin.Lib;
using Belrelin.XML;
using NLog.Config;
using System;
using System.Linq;
using NLog;
using NLog.Targets;
using Newtonsoft.Json.Linq;

namespace Belrelin.CLI
{
    [CliCmdDescAttribute(
    "APT", null, CliCmdStatus.Active
    )]
    // APT <dev id>
    // APT <dev id>...
    class CliCmd_APT : CliCmd_Base
    {
        public static string SYDNEY_2_3_VERSION_KEY_WORD = "x1x";
        /// <summary>
        /// Every raw token joined with commas, so APT, 5, X becomes "APT,5,X"; Run logs it as the
        /// command banner.
        /// </summary>
        private string full_param_str;
        public ushort devid { get; set; }
        /// <summary>
        /// Static, so it is shared by all instances and every device. A "[R]" or "[W]" UART line
        /// sets it, and later unprefixed UART lines print in it; it starts as white.
        /// </summary>
        private static ConsoleColor uart_color = ConsoleColor.White;
        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            full_param_str = string.Join(",", param);
            UInt16 num;

            // The id must be given and parse as an unsigned 16-bit value; a missing, negative,
            // non-numeric or too-large token such as 70000 makes the command unknown rather than
            // invalid.
            if (param.Length > arg_start_index + 1 && UInt16.TryParse(param[arg_start_index + 1], out num))
            {
                devid = num;

                // next_task_start_index skips the command token and the id: with APT at index 0
                // and the id at 1, the sub-command starts at 2.
                var ret = new SetParamRetVar()
                {
                    msg = "success",
                    ret = CommandStatus.Success,
                    next_task_start_index = arg_start_index + 2,
                };
                return ret;
            }
            else
            {
                return new SetParamRetVar()
                {
                    ret = CommandStatus.UnknownCommand
                };
            }            
        }

        /// <summary>
        /// Log callback handed to AtmMeasure. Each message goes to the NLog logger named by the
        /// zero-padded device id, so dev 7 gives "(0007)". The message is prefixed "[CLib]" for the
        /// CLib context and "[OCD]" for every other context. Levels other than debug, info, warn
        /// and error are logged as fatal, and the method returns true in all cases.
        /// </summary>
        public static bool log_cb(Level level, int dev_id, string msg, LogContextType log_context_type)
        {
            string ctx_prefix = log_context_type == LogContextType.LOG_CTX_CLIB ? "[CLib]" : "[OCD]";
            string format = string.Format("({0:d4})", dev_id);

            Logger logger = MPLoggerService.LOG(format);
            if (level == Level.ATM_LOG_LV_DEBUG)
            {
                logger.Debug(ctx_prefix + msg);
            }
            else if (level == Level.ATM_LOG_LV_INFO)
            {
                logger.Info(ctx_prefix + msg);
            }
            else if (level == Level.ATM_LOG_LV_WARN)
            {
                logger.Warn(ctx_prefix + msg);
            }
            else if (level == Level.ATM_LOG_LV_ERROR)
            {
                logger.Error(ctx_prefix + msg);
            }
            else
            {
                logger.Fatal(ctx_prefix + msg);
            }

            // Console echo applies only to levels ordered at or below ATM_LOG_LV_INFO in Level.
            // SEGGER lines print as they are, UART lines go through the colour logic below, and
            // other contexts are not echoed.
            if (level <= Level.ATM_LOG_LV_INFO)
            {
                if(log_context_type == LogContextType.LOG_CTX_SEGGER)
                {
                    Console.WriteLine(msg);
                }

                if (log_context_type == LogContextType.LOG_CTX_UART)
                {
                    // The marker line itself prints in the current console colour; only the
                    // unprefixed lines after it take red or blue. For UART lines "[R]x" then "y",
                    // "y" shows red, and later lines stay red until another marker arrives.
                    if (msg.StartsWith("[R]"))
                    {
                        CliCmd_APT.uart_color = ConsoleColor.Red;
                        Console.WriteLine(msg);
                    }
                    else if (msg.StartsWith("[W]"))
                    {
                        CliCmd_APT.uart_color = ConsoleColor.Blue;
                        Console.WriteLine(msg);
                    }
                    else
                    {
                        Console.ForegroundColor = CliCmd_APT.uart_color;
                        Console.WriteLine(msg);
                        // Reset after each line so the colour does not carry into other console
                        // output.
                        Console.ResetColor();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Both branches return false. They differ only in the reason logged: older ROM versions
        /// (Paris_B0, Sydney2_2, Sydney2_3) versus the board version.
        /// </summary>
        private bool can_use_uart_loader()
        {
            if ((CliGlobalValue.Inst.rom_version == ROM_VERSION.Paris_B0) ||
                (CliGlobalValue.Inst.rom_version == ROM_VERSION.Sydney2_2) ||
                (CliGlobalValue.Inst.rom_version == ROM_VERSION.Sydney2_3))
            {
                MPLoggerService.LOG(devid).Debug("Older chip cannot use UART loader");
                return false;
            }

            MPLoggerService.LOG(devid).Debug("DL board version < V7, cannot use UART loader.");
            return false;
        }
        
        public override ReturnVar<CommandStatus> Run()
        {
            var ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };

            string format = string.Format("({0:d4})", devid);
            var target = MPLoggerService.GetCliNLogLogger(format);

            // Registered and set to debug before any device call, so messages from the checks and
            // init steps below reach log_cb; log_cb fills both callback slots.
            AtmMeasure.PrisaRenMiscLogCbReg(log_cb, log_cb);
            AtmMeasure.PrisaRenMiscLogLevelSet(Level.ATM_LOG_LV_DEBUG);
            MPLoggerService.AddNLogLogger(devid, target);
            MPLoggerService.LOG(format).Info("===== CMD APT: [" + full_param_str + "] =====");

            // The sub-command's is_need_init_dut and is_need_init_ag flags drive the init steps,
            // so a child of another type throws instead of returning a status.
            if (!typeof(CliCmd_APT_SubCmdBase).IsAssignableFrom(runtime_child.GetType())) {
                throw new InvalidOperationException("CliCmd_APT's sub command need inherit CliCmd_APT_SubCmdBase. "
                    + "Please check " + runtime_child.GetType().FullName + "'s implementantion.");
            }
            var c = runtime_child as CliCmd_APT_SubCmdBase;

            if (!AtmMeasure.is_device_exist(devid))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "device not found";
                return ret;
            }

            bool is_mfg_installed =AtmMeasure.is_mfg_installed(devid);
            // With the MFG driver both routers use CLib. Without it, FTDI control goes through
            // Ftd2xxDll, and the programming router switches to UartLoader only if
            // can_use_uart_loader returns true; otherwise it keeps its current type.
            if (is_mfg_installed)
            {
                FtdiControlRouter.Resolve().set_router_type(FtdiControlRouterType.CLib);
                ProgrammingRouter.Resolve().set_router_type(ProgrammingRouterType.CLib);
            }
            else
            {
                FtdiControlRouter.Resolve().set_router_type(FtdiControlRouterType.Ftd2xxDll);
                if (can_use_uart_loader())
                {
                    ProgrammingRouter.Resolve().set_router_type(ProgrammingRouterType.UartLoader);
                }
            }


            //Run sub-commands
            if (c.is_need_init_dut)
            {
                var t_ret = init_dut();
                if (t_ret.ret != CommandStatus.Success)
                {
                    return t_ret;
                }
            }

            // The AG board must exist and its MFG driver state must match the DL board's, because
            // the routers above were chosen from the DL board alone.
            if (c.is_need_init_ag)
            {
                if (!AtmMeasure.is_aptag_exist())
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "AG board not found";
                    return ret;
                }

                bool is_ag_mfg_installed = AtmMeasure.is_aptpag_mfg_installed();
                if (is_ag_mfg_installed != is_mfg_installed)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "The AG board driver should be the same as the DL board driver. Please reinstall or uninstall the MFG driver.";
                    return ret;
                }

                var t_ret = init_ag();
                if (t_ret.ret != CommandStatus.Success)
                {
                    return t_ret;
                }
            }
            return ret;
        }

        /// <summary>
        /// Opens the AG board UART with the global baud rate and flow control. It sets the AG ROM
        /// version only when a chip was given explicitly, and a zero return from
        /// Atm_SetAgRomVersion counts as failure. The log line reports ag_rom_version whether or
        /// not it was applied.
        /// </summary>
        private ReturnVar<CommandStatus> init_ag()
        {
            var ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };

            if (!AtmMeasure.AtmAgBoardInit(CliGlobalValue.Inst.ag_baudrate, CliGlobalValue.Inst.ag_uart_hard_flowcontrol))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Init AG board's UART failed.";
                return ret;
            }

            if (CliGlobalValue.Inst.is_explicit_ag_chip)
            {
                if (AtmMeasure.Atm_SetAgRomVersion(CliGlobalValue.Inst.ag_rom_version) == 0)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Set AG ROM version failed";
                    return ret;
                }
            }

            MPLoggerService.LOG(devid).Info("Set AG chip type to {0}", CliGlobalValue.Inst.ag_rom_version);
            return new ReturnVar<CommandStatus>()
            {
                msg = "success",
                ret = CommandStatus.Success,
            };
        }

        /// <summary>
        /// Follows the same pattern for the DUT at devid: UART init, then the optional ROM version,
        /// where a zero return means failure. If secure debug is on, it then hands the PEM file to
        /// CLib. The first ret object is returned only on failure.
        /// </summary>
        private ReturnVar<CommandStatus> init_dut()
        {
            var ret = new ReturnVar<CommandStatus>()
            {
                ret = CommandStatus.Success,
                msg = "no error",
            };

            if (!AtmMeasure.PrisaRenBoardInit(devid, ATM_ROLE.DUT, CliGlobalValue.Resolve().baudrate, CliGlobalValue.Resolve().uart_hard_flowcontrol))
            {
                ret.ret = CommandStatus.Fail;
                ret.msg = "Init DUT board's UART failed.";
                return ret;
            }

            if (CliGlobalValue.Inst.is_explicit_chip)
            {
                if (AtmMeasure.Atm_SetRomVersion(devid, CliGlobalValue.Inst.rom_version) == 0)
                {
                    ret.ret = CommandStatus.Fail;
                    ret.msg = "Set ROM version failed";
                    return ret;
                }
            }

            MPLoggerService.LOG(devid).Info("Set chip type to {0}", CliGlobalValue.Inst.rom_version);
            if (CliGlobalValue.Inst.secure_debug.is_using_secure_debug)
            {
                DI.DIMgr.@get<CLib>().SetSecureDebugPem(devid, CliGlobalValue.Inst.secure_debug.pemfile);
                MPLoggerService.LOG(devid).Info("Using secure debug PEM: {0}", CliGlobalValue.Inst.secure_debug.pemfile);
            }
            return new ReturnVar<CommandStatus>()
            {
                msg = "success",
                ret = CommandStatus.Success,
            };
        }
    }
}
