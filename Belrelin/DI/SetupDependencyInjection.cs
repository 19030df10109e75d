using Belrelin.GUI;
using Belrelin.Lib;
using Belrelin.XML;

namespace Belrelin.DI
{
    /// <summary>
    /// Registers the objects that the code resolves through DIMgr, in the order Program.Main
    /// needs them: setup() before any setting loads, then the per-mode steps.
    /// </summary>
    public static class SetupDependencyInjection
    {
        public static void setup()
        {
            DIMgr.register_service_by_instance<XmlSer>(XmlSer.Inst);
            SysFunc.setup_system_functions();
            DIMgr.register_service_by_instance<CLib>(CLib.Inst);
            DIMgr.register_service_by_instance<ProgrammingRouter>(new ProgrammingRouter());
            DIMgr.register_service_by_instance<FtdiControlRouter>(new FtdiControlRouter());
            DIMgr.register_service_by_instance<ReflectionService>(new ReflectionService());
        }

        /// <summary>
        /// CLI commands run in every mode (the GUI starts the CLI hidden), so their global values
        /// are registered here.
        /// </summary>
        public static void init_when_tool_launched()
        {
            DIMgr.register_service_by_instance<CliGlobalValue>(CliGlobalValue.Inst);
        }

        public static void init_when_gui_launched()
        {
            var registry = new MpTaskRegistry();
            registry.init();
            DIMgr.register_service_by_instance<MpTaskRegistry>(registry);
            // The templates are checked against the registry, so it must be registered first.
            var resolver = new ErrorMessageResolver();
            resolver.load_templates();
            DIMgr.register_service_by_instance<ErrorMessageResolver>(resolver);
        }

        /// <summary>
        /// The command line needs nothing beyond setup() and init_when_tool_launched().
        /// </summary>
        public static void init_when_cmd_launched()
        {
        }
    }
}
