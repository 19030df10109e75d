/*
 * Runs a scripted task, described in a script file, against one device. SetParameter takes the
 * file name from the parent SCRIPT command and parses the DevID that follows. Run loads the script
 * description, sets up per-device logging and checks that the device exists. It then builds the
 * task by reflection from the CliScriptModule mapping and calls enhance_param and run, in that
 * order. Any step that fails returns its status at once, so later steps never run.
 */
using Belrelin.Common;
using Belrelin.XML;
using System;
using System.Reflection;
using System.Text;

namespace Belrelin.CLI
{
    [CliCmdDescAttribute("RUN", typeof(CliCmd_SCRIPT), CliCmdStatus.Active)]
    class CliCmd_SCRIPT_RUN : CliCmd_Base
    {
        private string script_file_name;
        private ushort devid;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar ret = new SetParamRetVar()
            {
                ret = CommandStatus.Success,
                msg = "no error",
                next_task_start_index = arg_start_index + 1,
            };

            var cli_script_obj = parent as CliCmd_SCRIPT;

            script_file_name = cli_script_obj.filename;

            // The DevID sits right after this command's word. Example: arg_start_index 2 needs at
            // least four arguments, reads param[3] and leaves next_task_start_index at 4, so the
            // error text names Arg#3.
            if(param.Length < ret.next_task_start_index+1)
            {
                ret.ret = CommandStatus.InvalidParameter;
                ret.msg = "Lost parameter <devid>.";
                return ret;
            }
            
            if(!ushort.TryParse(param[ret.next_task_start_index++],out devid))
            {
                ret.ret = CommandStatus.InvalidParameter;
                ret.msg = string.Format("Arg#{0} is not ", ret.next_task_start_index-1) + 
                    "valid devid.";
                return ret;
            }


            return ret;
        }


        /// <summary>
        /// Builds the task object for csi. The script name must be in the mapping, its class_path
        /// must resolve to a Type derived from CliScriptTaskBase, and that type needs a public
        /// parameterless constructor for Activator.CreateInstance. On a failed return script_inst
        /// may already be set, so callers use it only on Success.
        /// </summary>
        private ReturnVar<CommandStatus> create_script_instance(out CliScriptTaskBase script_inst,
            CliScriptInfo csi)
        {
            script_inst = null;
            DateTime spendtime_begin = DateTime.Now;

            if (!CliScriptModule.Inst.IsScriptExist(csi.script_name))
            {
                return new ReturnVar<CommandStatus>() { msg = "Script \"" + csi.script_name +
                    "\" is not exist!", ret = CommandStatus.ScriptNotFound };
            }

            ScriptInfo si = CliScriptModule.Inst.FindScriptInfo(csi.script_name);


            Type t = Type.GetType(si.class_path);
            if (t == null)
            {
                return new ReturnVar<CommandStatus>() { msg = "Script \"" + csi.script_name +
                    "\" can't convert to any type!", ret = CommandStatus.ScriptNotFound };
            }
            if (!t.IsSubclassOf(typeof(CliScriptTaskBase)))
            {
                return new ReturnVar<CommandStatus>() { msg = "Script \"" + csi.script_name +
                    "\" is not a script type!", ret = CommandStatus.ScriptNotFound };
            }

            script_inst = Activator.CreateInstance(t) as CliScriptTaskBase;
            script_inst.SetScriptPath(script_file_name);
            script_inst.SetDevid(devid);
            // Each name in the script file must be a declared parameter of that script, or the
            // whole creation fails. With a converter the text is validated and then converted;
            // without one the raw string is assigned, so the member must accept a string or
            // SetValue throws.
            foreach (var param in csi.parameters)
            {
                //verify parameter's validation
                if (!si.IsParamExist(param.Key))
                {
                    var rv = new ReturnVar<CommandStatus>();
                    rv.msg = "Param \"" + param.Key + "\" is not a valid parameter in \"" + csi.script_name + "\"";
                    rv.ret = CommandStatus.InvalidParameter;
                    return rv;
                }
                var param_info = si.GetParamInfo(param.Key);
                object param_value = null;
                //judge whether it has a converter
                if(param_info.converter_type != null)
                {
                    //get converter 
                    var converter = Activator.CreateInstance(param_info.converter_type) as ScriptParamConverter;

                    //do converting
                    if(!converter.is_valid(param.Value))
                    {
                        var rv = new ReturnVar<CommandStatus>();
                        rv.msg = "The value \"" + param.Value + "\" can't convert to param \"" + param.Key + "\".";
                        rv.ret = CommandStatus.InvalidParameter;
                        return rv;
                    }
                    param_value = converter.Convert(param.Value);
                }else
                {
                    //by default
                    param_value = param.Value;
                }
                //do setting
                
                MemberInfo[] members = t.GetMember(param_info.member_name, 
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                // A parameter whose member name isn't found on the type is skipped quietly, and
                // only the first member of that name is set.
                if(members == null || members.Length < 1)
                {
                    continue;
                }
                var member = members[0];
                if(member is System.Reflection.FieldInfo)
                {
                    System.Reflection.FieldInfo fieldInfo = member as FieldInfo;
                    
                    fieldInfo.SetValue(script_inst, param_value);
                }
                if(member is System.Reflection.PropertyInfo)
                {
                    System.Reflection.PropertyInfo propertyInfo = member as PropertyInfo;

                    propertyInfo.SetValue(script_inst, param_value);
                }
            }

            DateTime spendtime_end = DateTime.Now;
            TimeSpan duration = spendtime_end - spendtime_begin;

            MPLoggerService.LOG(devid).Debug("Create script instance spend: {0}ms", duration.TotalMilliseconds);
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var cli_script_info = CliScriptInfo.Load(script_file_name);


            // The device name pads the DevID to four digits, so 7 becomes (0007); this name keys
            // the CLI logger that is added for devid.
            var device_name = string.Format("({0:d4})", devid);

            var nlog_target_cli = MPLoggerService.GetCliNLogLogger(device_name);

            MPLoggerService.AddNLogLogger(devid, nlog_target_cli);

            MPLoggerService.LOG(device_name).Info("===== Run script " + cli_script_info.script_name + " =====");


            //Check first whether the device exist
            if (!Lib.AtmMeasure.is_device_exist(devid))
            {
                return new ReturnVar<CommandStatus>() { msg = "device not found", ret = CommandStatus.DeviceNotFound };
            }


            // Create script instance
            CliScriptTaskBase task;
            var ret_var = create_script_instance(out task, cli_script_info);
            if(ret_var.ret != CommandStatus.Success)
            {
                return ret_var;
            }

            // enhance_param receives the parameter list again after reflection has set the
            // members; a non-Success result from it means run is never called.
            var ret_enhance_param = task.enhance_param(cli_script_info.parameters);

            if (ret_enhance_param.ret != CommandStatus.Success)
            {
                return ret_enhance_param;
            }

            var ret_run = task.run();
            if (ret_run.ret != CommandStatus.Success)
            {
                return ret_run;
            }
            return new ReturnVar<CommandStatus>() { msg = "success", ret = CommandStatus.Success };
        }
    }
}
