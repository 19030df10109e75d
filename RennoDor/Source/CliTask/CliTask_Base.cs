/*
 * Abstract base for tasks: subclasses parse parameters from a string array and implement a run
 * step, and each instance can hold a parent task.
 */
using Belrelin.MPTool;

namespace RennoDor.Source.CliTask
{
    internal abstract class CliTask_Base
    {
        public CliTask_Base parent { get; set; }

        public abstract ReturnVar<CommandStatus> SetParameter(string[] param);
        public abstract ReturnVar<bool> Run();

        #region Flow Control
        protected CliTask_Base()
        {
            
        }
        #endregion
    }
}
