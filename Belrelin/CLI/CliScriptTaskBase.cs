/*
 * Base class for script tasks. The loader calls SetScriptPath and SetDevid first, then
 * enhance_param to check parameters and resolve their paths, then run to do the work. Subclasses
 * read script_folder and devid from these protected properties, so both setters must run before
 * enhance_param and run.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Belrelin.CLI
{
    public abstract partial class CliScriptTaskBase
    {
        /// <summary>
        /// One shared success result, returned as is by subclasses instead of building a new one
        /// each time.
        /// </summary>
        public static readonly ReturnVar<CommandStatus> DeafultSuccess = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "success" };

        /// <summary>
        /// 给script设置script_path，script_path是加载文件时，才可以获取的一个属性
        /// script_path用于增强脚本参数（以相对路径为输入的参数）
        /// </summary>
        public abstract ReturnVar<CommandStatus> enhance_param(Dictionary<string, string> param);

        public abstract ReturnVar<CommandStatus> run(); //在脚本执行的时候调用

        string script_path_;
        public string script_path => script_path_;
        protected string script_folder { get; private set; }
        public void SetScriptPath(string script_path)
        {
            script_path_ = script_path;
            // The folder comes from the script path, so "/scripts/a.txt" gives "/scripts".
            // Relative parameter paths are joined onto this folder.
            script_folder = Path.GetDirectoryName(script_path);
        }
        protected UInt16 devid { get; private set; }
        public void SetDevid(ushort devid)
        {
            this.devid = devid;
        }
    }

    public class SetParamRetVar : ReturnVar<CommandStatus>
    {
        public int next_task_start_index;
    }

}
