/*
 * Base of every CLI command: commands are linked into a chain through parent and runtime_child,
 * SetParameter reads the arguments, and Run executes.
 */
using Belrelin.Common;

namespace Belrelin.CLI
{
    public abstract class CliCmd_Base
    {
        public CliCmd_Base parent { get; set; } = null;
        public CliCmd_Base runtime_child { get; set; } = null;

        // if not found, return null
        public T find_parent<T>() where T : class
        {
            // Walks upward from the direct parent, matching the exact runtime type, so a subclass
            // of T is not found; returns null at the top of the chain.
            for (CliCmd_Base obj = parent; obj != null; obj = obj.parent)
            {
                if (obj.GetType() == typeof(T))
                {
                    return obj as T;
                }
            }

            return null;
        }

        public T find_child<T>() where T : class
        {
            for (CliCmd_Base obj = runtime_child; obj != null; obj = obj.runtime_child)
            {
                if (obj.GetType() == typeof(T))
                {
                    return obj as T;
                }
            }

            return null;
        }

        // each command need implemnent this function to setup the input parameter
        public abstract SetParamRetVar SetParameter(string[] param, int arg_start_index);
        // run command
        public abstract ReturnVar<CommandStatus> Run();
    }
}
