using System;
using System.Reflection;
using Belrelin.XML;
using Belrelin.Common;



namespace Belrelin.GUI
{
    /// <summary>
    /// Gui always_hide the option by interface
    /// </summary>
    public class GuiOptionHiderAttribute : Attribute
    {
        public DeleGuiOptionHider dele_gui_option_hider;

        /// <summary>
        /// The hider type is checked and instantiated once, when the attribute is constructed, so a
        /// bad type surfaces as an ArgumentException on attribute retrieval rather than at hide
        /// time.
        /// </summary>
        public GuiOptionHiderAttribute(Type type)
        {
            if (!typeof(IGuiOptionHider).IsAssignableFrom(type))
            {
                throw new ArgumentException("Type " + type.FullName + " does not implement IGuiOptionHider.");
            }

            // Activator.CreateInstance below needs a public parameterless constructor; this check
            // gives a clearer message than the exception it would throw.
            ConstructorInfo ctor = type.GetConstructor(Type.EmptyTypes);
            if (ctor == null)
            {
                throw new ArgumentException("Type " + type.FullName + " must have a parameterless constructor.");
            }

            IGuiOptionHider instance = (IGuiOptionHider)Activator.CreateInstance(type);
            // Only the bound hide method is kept; the instance lives on through the delegate's
            // target.
            dele_gui_option_hider = instance.hide;
        }
    }

    public class MpGuiTaskRearrangeAttribute : Attribute
    {
        public GuiTestItemName item_name;
        public DeleGuiOptionHider dele_gui_option_hider;
        /// <summary>
        /// The hider is optional; with no hider_type the delegate stays null, so callers must check
        /// it before invoking.
        /// </summary>
        public MpGuiTaskRearrangeAttribute(GuiTestItemName item_name, Type hider_type = null)
        {
            this.item_name = item_name;

            if(hider_type != null)
            {
                if (!typeof(IGuiOptionHider).IsAssignableFrom(hider_type))
                {
                    throw new ArgumentException("Type " + hider_type.FullName + " does not implement IGuiOptionHider.");
                }

                ConstructorInfo ctor = hider_type.GetConstructor(Type.EmptyTypes);
                if (ctor == null)
                {
                    throw new ArgumentException("Type " + hider_type.FullName + " must have a parameterless constructor.");
                }

                IGuiOptionHider instance = (IGuiOptionHider)Activator.CreateInstance(hider_type);
                dele_gui_option_hider = instance.hide;
            }            
        }
    }

    /// <summary>
    /// AllowMultiple lets one error-code enum be tied to several test items.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = true)]
    public class ErrorCodeForTestItemAttribute : Attribute
    {
        public GuiTestItemName TestItem { get; }

        public ErrorCodeForTestItemAttribute(GuiTestItemName testItem)
        {
            TestItem = testItem;
        }
    }

    /// <summary>
    /// Relationship attribute between the item name and the running function
    /// </summary>
    public class MpGuiTaskRunningAttribute : Attribute
    {
        /// <summary>
        /// the gui task name
        /// </summary>
        public GuiTestItemName item_name;

        /// <summary>
        /// c'tor
        /// </summary>
        /// <param name="item_name">the gui task name</param>
        public MpGuiTaskRunningAttribute(GuiTestItemName item_name) { this.item_name = item_name; }
    }

    /// <summary>
    /// check a gui item whether can be enabled by interface
    /// </summary>
    public class TaskEnableCheckerAttribute : Attribute
    {
        public DeleCheckEnable dele_check_enable;

        /// <summary>
        /// The checker instance is created once per attribute construction, and its is_enabled
        /// method is captured as a delegate for later checks.
        /// </summary>
        public TaskEnableCheckerAttribute(Type type)
        {
            if (!typeof(ITaskEnableChecker).IsAssignableFrom(type))
            {
                throw new ArgumentException("Type " + type.FullName + " does not implement ITaskEnableChecker.");
            }

            ConstructorInfo ctor = type.GetConstructor(Type.EmptyTypes);
            if (ctor == null)
            {
                throw new ArgumentException("Type " + type.FullName + " must have a parameterless constructor.");
            }

            ITaskEnableChecker instance = (ITaskEnableChecker)Activator.CreateInstance(type);
            dele_check_enable = instance.is_enabled;
        }
    }

    /// <summary>
    /// Gui task attribute
    /// </summary>
    public class MpGuiTaskAttribute : Attribute
    {
        /// <summary>
        /// the gui item name
        /// </summary>
        public GuiTestItemName item_name;

        /// <summary>
        /// the csv report topic
        /// </summary>
        public ItemTopic topic;

        public string[] log_topics;

        /// <summary>
        /// c'tor
        /// </summary>
        /// <param name="item_name">the gui item name</param>
        public MpGuiTaskAttribute(GuiTestItemName item_name) { this.item_name = item_name; }

        /// <summary>
        /// c'tor
        /// </summary>
        /// <param name="item_name">the gui item name</param>
        /// <param name="topic">the csv report item topic</param>
        /// <param name="log_topics">the csv report log topics</param>
        public MpGuiTaskAttribute(GuiTestItemName item_name, ItemTopic topic, string[] log_topics)
        {
            this.item_name = item_name;
            this.topic = topic;
            this.log_topics = log_topics;
        }

        /// <summary>
        /// c'tor
        /// </summary>
        /// <param name="item_name">the gui item name</param>
        /// <param name="topic">the csv report item topic</param>
        /// <param name="type_log_topics_provider">the Provider for csv report log topics</param>
        public MpGuiTaskAttribute(GuiTestItemName item_name, ItemTopic topic, Type type_log_topics_provider)
        {
            // Validation runs before item_name and topic are assigned, so a failing provider type
            // leaves no partly built attribute.
            if (!typeof(ILogTopicProvider).IsAssignableFrom(type_log_topics_provider))
            {
                throw new ArgumentException("Type " + type_log_topics_provider.FullName + " does not implement ILogTopicProvider.");
            }

            ConstructorInfo ctor = type_log_topics_provider.GetConstructor(Type.EmptyTypes);
            if (ctor == null)
            {
                throw new ArgumentException("Type " + type_log_topics_provider.FullName + " must have a parameterless constructor.");
            }

            ILogTopicProvider log_topic_provider = (ILogTopicProvider)Activator.CreateInstance(type_log_topics_provider);

            this.item_name = item_name;
            this.topic = topic;
            this.log_topics = log_topic_provider.get_log_topics();
        }
    }
}    // End: namespace
