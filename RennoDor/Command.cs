/*
 * A Command takes argument strings and a by-ref error message, and returns a CommandStatus.
 * ScriptParamConverter checks whether a script parameter string is valid and converts it to an
 * object.
 */
using RennoDor.Source.CliTask;
using System;

namespace RennoDor
{
    public delegate CommandStatus Command(string[] args, ref string err_msg);
    public enum CommandStatus
    {
        Success,
        InvalidParameter,
        InvalidScriptParameter,
        Fail,
        UnknownCommand,
        DeviceNotFound,
        FileNotFound,
        FileExist,
        FileCreateFail,
        ScriptNotFound
    }
}

namespace RennoDor.Source.CliTask
{
    public interface ScriptParamConverter
    {
        bool is_valid(string input);
        object Convert(string input);
    }
}
