/*
 * Runs a script on a device. SetParameter takes the script file name from the parent CliCmd_SCRIPT
 * node and reads the device id argument. Run loads the script description from that file, attaches
 * a per-device log, and confirms the device is present. It then builds the script object by
 * reflection from the CliScriptModule registry, assigning each named parameter to its mapped field
 * or property through an optional converter. Finally it calls enhance_param and then run, and
 * returns the first result that is not Success.
 */
using Belrelin.MPTool;
using Belrelin.MPTool.MppmBase;
using System;
using System.Reflection;

namespace RennoDor.Source.CliTask
{
    [CliCmdDesc("RUN", typeof(CliCmd_SCRIPT))]
    class CliCmd_SCRIPT_RUN : CliCmd_Base
    {
        string script_file_name;
        private ushort devid;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };

            CliCmd_SCRIPT me = this.parent as CliCmd_SCRIPT;

            this.script_file_name = me.filename;

            //<devid>
            if (param.Length < ret.next_task_start_index + 1)
            {
                ret.ret = CommandStatus.InvalidParameter;
                ret.msg = "Lost parameter <devid>.";
                return ret;
            }
            // The post-increment consumes the devid argument, which is why the error message
            // reports next_task_start_index - 1 as its position.
            if (!ushort.TryParse(param[ret.next_task_start_index++], out devid))
            {
                ret.ret = CommandStatus.InvalidParameter;
                ret.msg = string.Format("Arg#{0} is not ", ret.next_task_start_index - 1) + "valid devid.";
                return ret;
            }

            return ret;
        }

        /// <summary>
        /// Returns Success with script_inst set, or an error result; on the lookup failures
        /// script_inst stays null. Each failure returns at once, so no later parameter is applied.
        /// </summary>
        private ReturnVar<CommandStatus> create_script_instance(out CliScriptTaskBase script_inst, CliScriptInfo csi)
        {
            script_inst = null;
            var before = DateTime.Now;

            if (!(CliScriptModule.Inst.IsScriptExist(csi.script_name)))
                return new ReturnVar<CommandStatus>
                {
                    msg = "Script \"" + csi.script_name + "\" is not exist!",
                    ret = CommandStatus.ScriptNotFound
                };

            var si = CliScriptModule.Inst.FindScriptInfo(csi.script_name);
            // Type.GetType with a namespace-qualified name that lacks an assembly name resolves
            // only types in the calling assembly or mscorlib.
            var st = Type.GetType(si.class_path);
            if (st == null)
                return new ReturnVar<CommandStatus>
                {
                    msg = "Script \"" + csi.script_name + "\" can't convert to any type!",
                    ret = CommandStatus.ScriptNotFound
                };

            if (!st.IsSubclassOf(typeof(CliScriptTaskBase)))
            {
                return new ReturnVar<CommandStatus>
                {
                    msg = "Script \"" + csi.script_name + "\" is not a script type!",
                    ret = CommandStatus.ScriptNotFound
                };
            }

            script_inst = Activator.CreateInstance(st) as CliScriptTaskBase;
            script_inst.SetScriptPath(this.script_file_name);
            script_inst.SetDevid(this.devid);

            // Each parameter key in the script file must be declared on the script class; the
            // first unknown key stops the whole creation.
            foreach (var p in csi.parameters)
            {
                if (!(si.IsParamExist(p.Key)))
                {
                    return new ReturnVar<CommandStatus>
                    {
                        msg = "Param \"" + p.Key + "\" is not a valid parameter in \"" + csi.script_name + "\"",
                        ret = CommandStatus.InvalidParameter
                    };
                }

                ParamInfo pi = si.GetParamInfo(p.Key);
                object p_value = null;
                // With a converter, the text must pass is_valid before Convert is called; without
                // a converter, the member receives the raw string.
                if (pi.converter_type != null)
                {
                    var param_converter = Activator.CreateInstance(pi.converter_type) as ScriptParamConverter;
                    if (!param_converter.is_valid(p.Value))
                    {
                        return new ReturnVar<CommandStatus>
                        {
                            msg = "The value \"" + p.Value + "\" can't convert to param \"" + p.Key + "\".",
                            ret = CommandStatus.InvalidParameter
                        };
                    }
                    p_value = param_converter.Convert(p.Value);
                }
                else
                {
                    p_value = p.Value;
                }

                var target_members = st.GetMember(pi.member_name, 
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A declared parameter whose member name isn't found on the type is skipped
                // without an error.
                if (target_members == null || target_members.Length < 1)
                    continue;

                // Only the first member with that name is used, and it is set as a field or a
                // property, whichever it is.
                var tm = target_members[0];
                if (tm is FieldInfo)
                {
                    FieldInfo fi = tm as FieldInfo;
                    fi.SetValue(script_inst, p_value);
                }
                if (tm is PropertyInfo)
                {
                    PropertyInfo pi1 = tm as PropertyInfo;
                    pi1.SetValue(script_inst, p_value);
                }

            }

            var delta = DateTime.Now - before;
            MPLoggerService.LOG(devid).Debug("Create script instance spend: {0}ms", delta.TotalMilliseconds);

            return new ReturnVar<CommandStatus>
            {
                msg = "success",
                ret = CommandStatus.Success
            };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            CliScriptInfo csi = CliScriptInfo.Load(this.script_file_name);
            // The tag pads the device id to four digits, so device 7 logs under "(0007)".
            string log_file_tag = string.Format("({0:d4})", this.devid);
            var file_logger = MPLoggerService.GetCliNLogLogger(log_file_tag);
            MPLoggerService.AddNLogLogger(devid, file_logger);
            MPLoggerService.LOG(log_file_tag).Info("===== Run script " + csi.script_name + " =====");

            if (!AtmMeasure.FindDevice(this.devid))
            {
                return new ReturnVar<CommandStatus>()
                {
                    msg = "device not found",
                    ret = CommandStatus.DeviceNotFound
                };
            }

            CliScriptTaskBase cli_script;
            var create_ret = create_script_instance(out cli_script, csi);
            if (create_ret.ret != CommandStatus.Success)
                return create_ret;

            // enhance_param gets the raw parameter table after the reflected members are already
            // set, and any failure there stops the run before the script starts.
            ReturnVar<CommandStatus> script_ret = cli_script.enhance_param(csi.parameters);
            if (script_ret.ret != CommandStatus.Success)
                return script_ret;

            script_ret = cli_script.run();
            if (script_ret.ret != CommandStatus.Success)
                return script_ret;

            return new ReturnVar<CommandStatus>
            {
                msg = "success",
                ret = CommandStatus.Success
            };
        }
    }
}
