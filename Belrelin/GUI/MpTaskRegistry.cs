/*
 * Builds lookup tables by reflection that link GuiTestItemName values to their string names, to
 * the enum types holding their error codes, and to task definitions. The task definitions come
 * from IGuiParallelTestTask classes and from MPItemCollection methods. init fills the tables in a
 * fixed order and logs how long that took. The getters below then only read these dictionaries.
 * get_errorcode chains the error-code table with Enum.Parse to turn a code name into its integer.
 * The name and error-code dictionaries stay null until their init methods run, so lookups made
 * before init throw NullReferenceException.
 */
using Belrelin.Common;
using Belrelin.DI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Belrelin.GUI
{
    public class MpTaskRegistry
    {
        public virtual void init()
        {
            // Start time for the elapsed-milliseconds debug log written once all four passes
            // finish.
            var s_time = DateTime.Now;
            init_gui_testitem_name_mapping();
            init_errorcode_enum();
            init_class_task();
            // Runs after init_class_task, so a rearrange entry for the same test item replaces the
            // class-based definition in infos.
            init_method_task();

            MPLoggerService.Main.Debug("MpitemTaskInfo init use " + string.Format("{0} msecs", (DateTime.Now - s_time).TotalMilliseconds));

        }

        /// <summary>
        /// Filled from every member of GuiTestItemName, keyed by the member's ToString() text.
        /// </summary>
        protected Dictionary<string, GuiTestItemName> name_to_guiTestItemName;
        protected Dictionary<GuiTestItemName, string> guiTestItemName_to_name;

        /// <summary>
        /// Test item to error-code enum type; if several enums claim the same item, the one visited
        /// last wins.
        /// </summary>
        protected Dictionary<GuiTestItemName, Type> guiTestItemName_to_errorCodeEnumType;
        /// <summary>
        /// Reverse map; an enum carrying several ErrorCodeForTestItem attributes ends up mapped to
        /// the item of its last attribute.
        /// </summary>
        protected Dictionary<Type, GuiTestItemName> errorCodeEnumType_to_guiTestItemName;

        public void init_gui_testitem_name_mapping()
        {
            name_to_guiTestItemName = new Dictionary<string, GuiTestItemName>();
            guiTestItemName_to_name = new Dictionary<GuiTestItemName, string>();
            foreach (GuiTestItemName item in Enum.GetValues(typeof(GuiTestItemName)))
            {
                var key = item.ToString();
                name_to_guiTestItemName[key] = item;
                guiTestItemName_to_name[item] = key;
            }
        }

        public void init_errorcode_enum()
        {
            guiTestItemName_to_errorCodeEnumType = new Dictionary<GuiTestItemName, Type>();
            errorCodeEnumType_to_guiTestItemName = new Dictionary<Type, GuiTestItemName>();
            // Unlike init_class_task, this pass scans every assembly the ReflectionService
            // reports, not only the executing one.
            Assembly[] assemblies = DIMgr.get<ReflectionService>().GetAssemblies();
            foreach (var current_assembly in assemblies)
            {
                // Enums without the attribute give an empty attribute sequence, so the inner loop
                // adds nothing for them.
                var enum_types = DIMgr.get<ReflectionService>().GetTypes(current_assembly).Where(t => t.IsEnum && t.GetCustomAttributes<ErrorCodeForTestItemAttribute>() != null);
                foreach (var enum_type in enum_types)
                {
                    var attrs = enum_type.GetCustomAttributes<ErrorCodeForTestItemAttribute>();
                    if (attrs != null)
                    {
                        foreach (var attr in attrs)
                        {
                            guiTestItemName_to_errorCodeEnumType[attr.TestItem] = enum_type;
                            errorCodeEnumType_to_guiTestItemName[enum_type] = attr.TestItem;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Test item to task definition, written by both init_class_task and init_method_task; a
        /// later write for the same item replaces the earlier one.
        /// </summary>
        private Dictionary<GuiTestItemName, MpTaskDefinition> infos = new Dictionary<GuiTestItemName, MpTaskDefinition>();

        /// <summary>
        /// Keyed by bare method name, so overloads or same-named methods share one entry and the
        /// last one seen wins.
        /// </summary>
        private Dictionary<string, GuiTestItemName> running_func_to_test_name = new Dictionary<string, GuiTestItemName>();

        /// <summary>
        /// Keyed by the class's simple Name without namespace, so same-named classes overwrite each
        /// other.
        /// </summary>
        private Dictionary<string, GuiTestItemName> running_class_to_test_name = new Dictionary<string, GuiTestItemName>();

        protected void init_class_task()
        {
            Type interfaceType = typeof(IGuiParallelTestTask);
            var asm = Assembly.GetExecutingAssembly();

            // Only concrete classes in the executing assembly that implement IGuiParallelTestTask
            // are candidates.
            List<Type> task_classes = asm.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && interfaceType.IsAssignableFrom(t))
                .ToList();

            foreach (var task in task_classes)
            {
                object[] attrs = task.GetCustomAttributes(false);
                var task_attr = attrs.OfType<MpGuiTaskAttribute>().FirstOrDefault();
                // An implementing class without MpGuiTaskAttribute is ignored entirely and gets no
                // entry in any table.
                if (task_attr == null)
                {
                    continue;
                }

                MPLoggerService.Main.Debug("Found running class: " + task.Name);
                running_class_to_test_name[task.Name] = task_attr.item_name;

                var obj = new MpTaskDefinition();
                // Each call of the builder creates a fresh instance through the parameterless
                // constructor. The as cast yields null if the type does not derive from
                // ForMPItemCollectionTask.
                obj.task_builder = () => Activator.CreateInstance(task) as ForMPItemCollectionTask;
                obj.topic = task_attr.topic;
                obj.log_topics = task_attr.log_topics;

                // The hider and enable checker are optional; when the attribute is absent the
                // definition keeps its default for that delegate.
                var attr_dele_hide_gui_option = attrs.OfType<GuiOptionHiderAttribute>().FirstOrDefault();
                if (attr_dele_hide_gui_option != null)
                {
                    obj.dele_hide_gui_option = attr_dele_hide_gui_option.dele_gui_option_hider;
                }

                var attr_dele_check_enable = attrs.OfType<TaskEnableCheckerAttribute>().FirstOrDefault();
                if (attr_dele_check_enable != null)
                {
                    obj.dele_check_enable = attr_dele_check_enable.dele_check_enable;
                }

                infos[task_attr.item_name] = obj;
            }
        }

        protected void init_method_task()
        {
            var MyType = typeof(MPItemCollection);
            // Public and non-public, static and instance methods are all scanned.
            var methods = MyType.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (var mth in methods)
            {
                object[] attrs = mth.GetCustomAttributes(false);
                var rearrange_attr = attrs.OfType<MpGuiTaskRearrangeAttribute>().FirstOrDefault();
                if (rearrange_attr != null)
                {
                    MPLoggerService.Main.Debug("Found rearrange method: " + mth.Name);

                    // currently rearranged item don't need topic, log_topics, task_builder
                    var obj = new MpTaskDefinition();
                    obj.dele_hide_gui_option = rearrange_attr.dele_gui_option_hider;
                    infos[rearrange_attr.item_name] = obj;
                }

                // A method can carry both attributes; it is then registered in infos and in
                // running_func_to_test_name.
                var run_attr = attrs.OfType<MpGuiTaskRunningAttribute>().FirstOrDefault();
                if (run_attr != null)
                {
                    MPLoggerService.Main.Debug("Found running method: " + mth.Name);
                    running_func_to_test_name[mth.Name] = run_attr.item_name;
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the enum member name, for example "BurnSecJrnlData"; any
        /// other text returns InvalidItem instead of throwing.
        /// </summary>
        public virtual GuiTestItemName get_gui_testitem_name(string str)
        {
            if (!name_to_guiTestItemName.ContainsKey(str))
            {
                return GuiTestItemName.InvalidItem;
            }

            return name_to_guiTestItemName[str];
        }

        public virtual Type get_errorcode_type(GuiTestItemName testitem_name)
        {
            if (!guiTestItemName_to_errorCodeEnumType.ContainsKey(testitem_name))
            {
                return null;
            }
            return guiTestItemName_to_errorCodeEnumType[testitem_name];
        }

        public virtual int get_errorcode(GuiTestItemName testitem, string errorcode_str)
        {
            // Resolves the error-code type through the registry instance held by DIMgr, not
            // necessarily this object.
            Type test_type = DIMgr.get<MpTaskRegistry>().get_errorcode_type(testitem);
            try
            {
                // For BurnSecJrnlData, "PULL_SEC_JRNL_FAIL" parses to 2. Enum.Parse also accepts
                // numeric text such as "3". A null type or an unknown name throws, and the catch
                // returns INVALID_ERRORCODE.
                return (int)Enum.Parse(test_type, errorcode_str);
            }
            catch
            {
                return ErrorContext.INVALID_ERRORCODE;
            }
        }

        public virtual GuiTestItemName found_test_item_for_class(string class_name)
        {
            // Uses the indexer, so an unregistered class name throws KeyNotFoundException rather
            // than returning a default.
            return running_class_to_test_name[class_name];
        }

        public virtual GuiTestItemName found_test_item_for_running_func(string func_name)
        {
            // Same as above: an unknown function name throws KeyNotFoundException.
            return running_func_to_test_name[func_name];
        }

        public virtual MpTaskDefinition get_info(GuiTestItemName name)
        {
            // Null signals an item with no registered definition; is_info_registed gives the same
            // test as a bool.
            if (!infos.ContainsKey(name))
            {
                return null;
            }
            return infos[name];
        }

        public virtual bool is_info_registed(GuiTestItemName name)
        {
            return infos.ContainsKey(name);
        }

    }
}
