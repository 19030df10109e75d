/*
 * Marks a command class with the token it answers to and the command type it must follow, or null
 * for a top-level token; a class may carry several marks.
 */
using System;

namespace RennoDor.Source.CliTask
{
    [AttributeUsage(AttributeTargets.Class,
        AllowMultiple = true,
        Inherited = false)]
    class CliCmdDescAttribute : Attribute
    {
        public string Cmd { get; private set; }
        public Type FrontTask { get; private set; }

        public CliCmdDescAttribute(string cmd, Type front_task)
        {
            this.Cmd = cmd;
            this.FrontTask = front_task;
        }
    }
}
