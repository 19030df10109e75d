/*
 * Turns the CliCmdDesc attributes on command classes into a tree keyed by command token, then
 * executes a command line by walking that tree. InitCliTask must run first: it finds every
 * CliCmd_Base subclass in the assembly and links each one under the node of the class its
 * attribute names, or under the root. run_tasks then matches tokens one level at a time, creating
 * a fresh instance per matched token and letting it consume its own parameters. Only after the
 * whole line parses does it run the instances in order.
 */
using Belrelin.Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Belrelin.CLI
{
    class TypeTreeNode
    {
        /// <summary>
        /// null for root only
        /// </summary>
        public Type node = null;
        public Dictionary<string, TypeTreeNode> child = null;
    };

    class CliCmdRunner
    {

        #region "functions"
        TypeTreeNode root_node = new TypeTreeNode { node = null };
        /// <summary>
        /// Maps each class to its node, so a class named as parent by several children, or
        /// registered through several attributes, resolves to the same node.
        /// </summary>
        Dictionary<Type, TypeTreeNode> task_map = new Dictionary<Type, TypeTreeNode>();

        TypeTreeNode FindOrAddNodeFromTree(Type cls)
        {
            if (this.task_map.ContainsKey(cls))
            {
                return task_map[cls];
            }

            TypeTreeNode typeNode = new TypeTreeNode
            {
                node = cls,
            };

            // Registered before the parents are resolved, so later lookups of this class return
            // this node instead of building a second one.
            task_map.Add(cls, typeNode);
            object[] attributes = cls.GetCustomAttributes(typeof(CliCmdDescAttribute), false);

            if (attributes.Count() < 1)
            {
                return typeNode;
            }

            // A class with several attributes is linked under each parent, as FTDI_CONTROL is
            // under both APT and AG. A repeated token under the same parent makes Dictionary.Add
            // throw.
            foreach (CliCmdDescAttribute attrubute in attributes)
            {
                TypeTreeNode father = null;
                // The parent's node is created, and linked to its own parents, on demand through
                // recursion, so the order in which GetTypes lists the classes does not matter.
                if (attrubute.FrontTask != null)
                {
                    father = FindOrAddNodeFromTree(attrubute.FrontTask);
                }
                else
                {
                    father = root_node;
                }
                if (father.child == null)
                {
                    father.child = new Dictionary<string, TypeTreeNode>();
                }
                father.child.Add(attrubute.Cmd, typeNode);
            }
            return typeNode;
        }

        private static CliCmdRunner g_instance = null;
        /// <summary>
        /// Created on first access; the command tree lives in this one instance.
        /// </summary>
        public static CliCmdRunner Inst
        {
            get
            {
                if (g_instance == null)
                {
                    g_instance = new CliCmdRunner();
                }
                return g_instance;
            }
        }

        public void InitCliTask()
        {
            DateTime start_time = System.DateTime.Now;

            // init
            double InitCliTask_time;
            {
                var classes = Assembly.GetAssembly(typeof(CliCmd_Base))
                                          .GetTypes()
                                          .Where(t => t.IsSubclassOf(typeof(CliCmd_Base)))
                                          .ToArray();

                // Maps the base class itself to the root, so an attribute naming CliCmd_Base as
                // parent puts a command at the top level. Because this uses Add, InitCliTask is
                // meant to run once.
                task_map.Add(typeof(CliCmd_Base), root_node);

                foreach (var cls in classes)
                {
                    FindOrAddNodeFromTree(cls);
                }
                DateTime init_time = System.DateTime.Now;
                InitCliTask_time = (init_time - start_time).TotalMilliseconds;
            }
        }


        ReturnVar<CommandStatus> FindTaskList(ref List<CliCmd_Base> task_list, TypeTreeNode parent, string[] args, int arg_index)
        {
            // Tokens are matched against each attribute's Cmd by exact, case-sensitive string.
            string key = args[arg_index];
            if (parent.child == null || !parent.child.ContainsKey(key))
            {
                return new ReturnVar<CommandStatus>
                {
                    ret = CommandStatus.UnknownCommand
                };
            }
            TypeTreeNode typeNOde = parent.child[key];
            // Requires a parameterless constructor. A new instance per call keeps parsed fields
            // from carrying over between command lines.
            CliCmd_Base instance = (CliCmd_Base)Activator.CreateInstance(typeNOde.node);
            // Parent links are set before SetParameter, so a command can check which node it was
            // reached through, as FTDI_CONTROL does.
            if (task_list.Count() != 0)
            {
                instance.parent = task_list.Last();
                instance.parent.runtime_child = instance;
            }
            SetParamRetVar retVar = instance.SetParameter(args, arg_index);
            if (retVar.ret != CommandStatus.Success)
            {
                return retVar;
            }
            task_list.Add(instance);
            // The next token is looked up among this node's children. For example, DUT at 2
            // returns 3, FLASH at 3 returns 4 and CHECK_PROTECTING at 4 returns 5; for a 5-token
            // line the recursion ends there.
            if (args.Count() > retVar.next_task_start_index)
            {
                return FindTaskList(ref task_list, typeNOde, args, retVar.next_task_start_index);
            }
            return new ReturnVar<CommandStatus>
            {
                ret = CommandStatus.Success,
                msg = "Set parameter finished.",
            };
        }
        public ReturnVar<CommandStatus> run_tasks(string[] args)
        {
            List<CliCmd_Base> task_list = new List<CliCmd_Base>();
            // The whole line is parsed before any Run, so a bad argument anywhere means no command
            // runs.
            ReturnVar<CommandStatus> retVar = FindTaskList(ref task_list, root_node, args, 0);
            if (retVar.ret != CommandStatus.Success)
            {
                return retVar;
            }
            // Runs outermost first. The first failing Run stops the rest, but the effects of
            // earlier Runs remain.
            foreach (CliCmd_Base instance in task_list)
            {
                ReturnVar<CommandStatus> ret = instance.Run();
                if (ret.ret != CommandStatus.Success)
                {
                    return ret;
                }
            }
            return new ReturnVar<CommandStatus> { ret = CommandStatus.Success, msg = "success" };

        }

        #endregion

    }
}
