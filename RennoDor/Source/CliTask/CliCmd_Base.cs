/*
 * Command-node contract: SetParameter parses arguments into fields that Run then uses, and parent
 * links each node to its enclosing command.
 */
using Belrelin.MPTool;

namespace RennoDor.Source.CliTask
{
    abstract class CliCmd_Base
    {
        public CliCmd_Base parent { get; set; }

        public abstract SetParamRetVar SetParameter(string[] param, int arg_start_index);

        public abstract ReturnVar<CommandStatus> Run();
    }
}
