using Belrelin.Common;
using CommandLine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Belrelin.GUI {

    // Singleton class
    public class GuiOptionsMgr {
        static readonly Lazy<GuiOptionsMgr> lazy = new Lazy<GuiOptionsMgr>(() => new GuiOptionsMgr());
        static GuiOptions last_options = new GuiOptions();
        private GuiOptionsMgr() {
        }

        public static GuiOptionsMgr Inst => lazy.Value;

        public GuiOptions parsing_args(string[] args) {
            ParserResult<GuiOptions> options_container = Parser.Default
        .ParseArguments<GuiOptions>(args);

            // On a parse failure the previous options are kept and the caller gets null; the
            // Default parser already writes help or errors to the console.
            if (options_container.Tag == ParserResultType.NotParsed) return null;
            last_options = options_container.Value;
            return last_options;
        }

        public GuiOptions get_last_options() {
            // Returns a copy so callers can edit options for a restart without changing the stored
            // ones.
            return last_options.DeepCopy();
        }

        /// <summary>
        /// Try to convert a GuiOptions object to command-line args
        /// This function checks which option is not null to know which option is used
        /// </summary>        
        /// <param name="options">The GuiOptions object to convert to args</param>
        /// <returns> GuiOptions object is converted to array.</returns>
        private string[] convert_to_args(GuiOptions options) {
            List<String> args = new List<string>();

            PropertyInfo[] properties = options.GetType().GetProperties();            

            foreach (PropertyInfo property in properties) {
                OptionAttribute opt_attr = property.GetCustomAttribute<OptionAttribute>();
                if (opt_attr != null) {
                    object propValue = property.GetValue(options);
                    // Null properties are treated as not given and emitted as nothing, so options
                    // must be nullable to be left out.
                    if (propValue != null) {
                        string option = "--" + opt_attr.LongName;
                        // Booleans become bare flags present only when true; a false value cannot
                        // be passed explicitly.
                        if (propValue is bool boolValue) {
                            if (boolValue) { // add flag of on
                                args.Add(option);
                            }
                        }
                        else {
                            args.Add(option);
                            // Values use ToString, so collections or types without a matching
                            // parse form will not round-trip.
                            args.Add(propValue.ToString());
                        }
                    }
                }
            }


            return args.ToArray();
        }

        public void restart_gui(GuiOptions opts) {
            var args = convert_to_args(opts);
            ExtendApplication.RestartWithArguments(args);
        }
    }
}
