/*
 * Loads error message templates from a CSV beside the executable and formats them for error
 * contexts. load_templates reads the file through a function taken from DIMgr and parses it as
 * quoted, comma-separated fields. It resolves each row's test item name and error code through
 * MpTaskRegistry and stores the template in a two-level dictionary keyed by test item and then by
 * code. get_message looks a template up and fills {name} placeholders from the context's
 * variables. load_templates must run before get_message can return anything but an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Belrelin.Common;
using Belrelin.DI;
using Microsoft.VisualBasic.FileIO;

namespace Belrelin.GUI
{
    public class ErrorMessageResolver
    {
        /// <summary>
        /// Maps test item to error code to template text; a later row for the same pair replaces
        /// the earlier one.
        /// </summary>
        protected Dictionary<GuiTestItemName, Dictionary<int, string>> templates = new Dictionary<GuiTestItemName, Dictionary<int, string>>();

        static string ERROR_MESSAGE_CSV = AppDomain.CurrentDomain.BaseDirectory + "error_message.csv";

        public ErrorMessageResolver() { }

        public void load_templates()
        {
            // The lines are joined back into one string so TextFieldParser can read them,
            // including quoted fields.
            var rdr = new StringReader(String.Join("\n", DIMgr.get<SysFunc.File__ReadAllLines>()(ERROR_MESSAGE_CSV)));
            using (var parser = new TextFieldParser(rdr))
            {
                parser.SetDelimiters(new string[] { ",", });
                parser.HasFieldsEnclosedInQuotes = true;
                // Skip header
                parser.ReadLine();
                while (!parser.EndOfData)
                {
                    var eles = parser.ReadFields();
                    // Rows with fewer than three fields are skipped silently; columns after the
                    // third are ignored.
                    if (eles.Length < 3)
                    {
                        continue;
                    }

                    var ti_str = eles[0].Trim();
                    var ec_str = eles[1].Trim();
                    var template = eles[2].Trim();

                    var gui_ti = DIMgr.get<MpTaskRegistry>().get_gui_testitem_name(ti_str);
                    if (gui_ti == GuiTestItemName.InvalidItem)
                    {
                        // An unknown test item name aborts the whole load with the file path
                        // attached, so templates already added stay in the dictionary.
                        throw new RuntimeFileLoadException(FatalMessage.csv_has_invalid_testitem(ti_str), ERROR_MESSAGE_CSV);
                    }

                    var ec = DIMgr.get<MpTaskRegistry>().get_errorcode(gui_ti, ec_str);
                    if (ec == ErrorContext.INVALID_ERRORCODE)
                    {
                        throw new RuntimeFileLoadException(FatalMessage.csv_has_invalid_errorcode(ti_str, ec_str), ERROR_MESSAGE_CSV);
                    }

                    add_template(gui_ti, ec, template);
                }
            }
        }

        /// <summary>
        /// Returns "" when no template exists for the item or code, but throws when the context
        /// carries no test item at all.
        /// </summary>
        virtual public string get_message(ErrorContext context)
        {
            if (context.test_item == GuiTestItemName.InvalidItem)
            {
                throw new Exception("There is not found test item enum in the error context.");
            }

            if (!templates.ContainsKey(context.test_item))
            {
                return "";
            }

            if (!templates[context.test_item].ContainsKey(context.error_code))
            {
                return "";
            }

            var template = templates[context.test_item][context.error_code];
            return format_message(template, context.variables);
        }

        virtual protected void add_template(GuiTestItemName test_item, int error_code, string template)
        {
            if (!templates.ContainsKey(test_item))
            {
                templates.Add(test_item, new Dictionary<int, string>());
            }
            // Turns the two-character escape sequences written in the CSV into real control
            // characters; the replacements run in this order, with the escaped backslash last.
            template = template
            .Replace("\\n", "\n")
            .Replace("\\r", "\r")
            .Replace("\\t", "\t")
            .Replace("\\\\", "\\")
            ;
            templates[test_item][error_code] = template;
        }

        /// <summary>
        /// With null or empty variables the template comes back unchanged, placeholders included.
        /// </summary>
        virtual protected string format_message(string template, Dictionary<string, string> variables)
        {
            if (variables == null)
            {
                return template;
            }

            if (variables.Count() == 0)
            {
                return template;
            }

            // Each {key} is matched non-greedily and replaced by its value, and unknown keys are
            // kept as written. For example, "Got {v}, max {m}" with only v = "7" gives "Got 7, max
            // {m}".
            return System.Text.RegularExpressions.Regex.Replace(template, @"\{(.*?)\}", match =>
            {
                var key = match.Groups[1].Value;
                return variables.TryGetValue(key, out string value) ? value : "{" + key + "}";
            });
        }
    }

}
