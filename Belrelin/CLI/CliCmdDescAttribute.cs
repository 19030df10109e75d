/*
 * Marks a command class, one or more times per class, with a keyword, a front-task type and a
 * status, which is Active unless given, each exposed as a read-only property.
 */
using System;
using System.Runtime.Remoting.Messaging;

namespace Belrelin.CLI
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    class CliCmdDescAttribute : Attribute
    {
        public string Cmd { get; private set; }
        public CliCmdStatus Status { get; private set; }
        public Type FrontTask { get; private set; }
        public CliCmdDescAttribute(string cmd, Type front_task, CliCmdStatus status = CliCmdStatus.Active)
        {
            this.Cmd = cmd;
            this.Status = status;
            this.FrontTask = front_task;
        }
    }
}
