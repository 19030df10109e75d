/*
 * Supplies the reflection-based registry behind script runs. CliScriptDescAttribute names a script
 * class, and CliScriptParamDescAttribute names each settable field or property with an optional
 * converter type. CliScriptModule.Inst builds, on first access, a name-to-ScriptInfo map by
 * scanning the assembly that defines CliScriptTaskBase; each ScriptInfo holds the class name and a
 * map from public parameter name to ParamInfo. The CLI RUN command looks scripts up here, then
 * uses the converters to turn text values into member values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RennoDor.Source.CliTask
{
    /// <summary>
    /// Multiple uses are allowed on a class, but the registry reads only the first one returned.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class,
                 AllowMultiple = true,
                 Inherited = false)]
    public class CliScriptDescAttribute : Attribute
    {
        public string ScriptName { get; private set; }
        public string Desc { get; private set; }
        public CliScriptDescAttribute(string script_name, string desc)
        {
            this.ScriptName = script_name;
            this.Desc = desc;
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Property,
                 AllowMultiple = false,
                 Inherited = false)]
    public class CliScriptParamDescAttribute : Attribute
    {
        public string ParamName { get; private set; }
        public string Desc { get; private set; }
        public Type Converter { get; private set; }

        /// <summary>
        /// With no converter type, the member later receives the parameter text unchanged.
        /// </summary>
        public CliScriptParamDescAttribute(string param_name, string desc,Type converter = null)
        {
            this.ParamName = param_name;
            this.Desc = desc;
            this.Converter = converter;
        }
    }

    public class CliScriptModule
    {
        public static CliScriptModule Inst
        {
            get
            {
                // The registry is built once on first access and reused for every later lookup.
                if (g_instance == null)
                {
                    g_instance = InitScriptModuleDirect();
                }
                return g_instance;
            }
        }

        /// <summary>
        /// 映射测试指令到脚本类
        /// </summary>
        private Dictionary<string, ScriptInfo> script_mapping = new Dictionary<string, ScriptInfo>();

        private static CliScriptModule g_instance = null;

        public bool IsScriptExist(string task_name)
        {
            return script_mapping.ContainsKey(task_name);
        }

        /// <summary>
        /// Throws ArgumentException for an unknown name, so callers check IsScriptExist first when
        /// they want an error result instead.
        /// </summary>
        public ScriptInfo FindScriptInfo(string task_name)
        {
            if (!IsScriptExist(task_name))
                throw new ArgumentException("no Type Corresponding to " + task_name);

            return script_mapping[task_name];
        }

        private static CliScriptModule InitScriptModuleDirect()
        {
            var be = DateTime.Now;
            CliScriptModule rtn = new CliScriptModule();

            /*添加映射*/
            var tasks = System.Reflection.Assembly.GetAssembly(typeof(CliScriptTaskBase)).GetTypes()
                .Where(t => t.IsSubclassOf(typeof(CliScriptTaskBase)))
                .ToArray();

            foreach (var t in tasks)
            {
                var ifo = new ScriptInfo();
                ifo.class_path = t.FullName;

                var script_desc = t.GetCustomAttributes(typeof(CliScriptDescAttribute), false);
                // Classes without a script description stay out of the map and can't be run by
                // name.
                if (script_desc.Length < 1)
                {
                    continue;
                }

                var desc = script_desc[0] as CliScriptDescAttribute;
                ifo.script_name = desc.ScriptName;
                ifo.desc = desc.Desc;

                // Both public and non-public instance members are scanned, so private fields can
                // be bound to script parameters.
                var members = t.GetMembers(
System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                foreach (var mi in members)
                {
                    if (!(mi is System.Reflection.FieldInfo || mi is System.Reflection.PropertyInfo))
                        continue;

                    var attributes = mi.GetCustomAttribute<CliScriptParamDescAttribute>();
                    if (attributes == null)
                        continue;

                    // AddParamInfo uses Dictionary.Add, so two members declaring the same
                    // parameter name on one class throw ArgumentException.
                    ifo.AddParamInfo(attributes.ParamName, new ParamInfo
                    {
                        member_name = mi.Name,
                        desc = attributes.Desc,
                        converter_type = attributes.Converter
                    });

                }
                // A script name registered by two classes also throws here, which stops the
                // registry from being built.
                rtn.script_mapping.Add(desc.ScriptName, ifo);
            }
            var ce = DateTime.Now - be;
            Console.WriteLine("Create script mapping: {0}ms", ce.TotalMilliseconds);
            return rtn;
        }

        /// <summary>
        /// Writes the class-to-script mapping as XML for inspection; classes without a script
        /// description are still listed, under a placeholder name.
        /// </summary>
        private static void SaveScriptMappingXml(string path)
        {
            JalraNor.CliScriptMappings csm = new JalraNor.CliScriptMappings();

            /*添加映射*/
            var tasks = System.Reflection.Assembly.GetAssembly(typeof(CliScriptTaskBase)).GetTypes()
                .Where(t => t.IsSubclassOf(typeof(CliScriptTaskBase)))
                .ToArray();

            foreach (var t in tasks)
            {
                var new_t = new JalraNor.CliScriptMappings.Script();
                new_t.class_path = t.FullName;

                var script_desc = t.GetCustomAttributes(typeof(CliScriptDescAttribute), false);
                if (script_desc.Length < 1)
                {
                    new_t.script_name = "!This script has no class mapping!";
                    csm.infos.Add(new_t);
                    continue;
                }

                var desc = script_desc[0] as CliScriptDescAttribute;
                new_t.script_name = desc.ScriptName;
                new_t.desc = desc.Desc;

                var members = t.GetMembers(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                foreach (var mi in members)
                {
                    if (!(mi is System.Reflection.FieldInfo || mi is System.Reflection.PropertyInfo))
                        continue;

                    var param_item = new JalraNor.CliScriptMappings.Param();

                    var attributes = mi.GetCustomAttribute<CliScriptParamDescAttribute>();
                    param_item.field_property_name = mi.Name;
                    param_item.param_name = attributes.ParamName;
                    param_item.desc = attributes.Desc;

                    new_t.param.Add(param_item);
                }
                csm.infos.Add(new_t);
            }
            System.IO.File.WriteAllText(path, csm.ToXml());
        }

    }

    public class ScriptInfo
    {
        /// <summary>
        /// 脚本名 如XO_TEST
        /// </summary>
        public string script_name = "";

        /// <summary>
        /// 对应的类名 如RennoDor.Source.CliTask.CliCmd_XO_TEST
        /// </summary>
        public string class_path = "";

        public string desc = "";

        /// <summary>
        /// Maps the public parameter name used in script files to the member and converter that
        /// receive its value.
        /// </summary>
        private Dictionary<string, ParamInfo> param_mappings = new Dictionary<string, ParamInfo>();

        public bool IsParamExist(string param_name)
        {
            return param_mappings.ContainsKey(param_name);
        }

        /// <summary>
        /// Throws for an unknown name, matching the message that the RUN command builds after its
        /// own IsParamExist check.
        /// </summary>
        public ParamInfo GetParamInfo(string param_name)
        {
            if (!IsParamExist(param_name))
            {
                throw new ArgumentException("\"" + param_name + "\" is not a valid parameter in \"" + this.script_name + "\"");
            }

            return param_mappings[param_name];
        }

        /// <summary>
        /// 添加参数映射
        /// </summary>
        /// <param name="param_name">参数名</param>
        /// <param name="param_info">参数信息</param>
        public void AddParamInfo(string param_name, ParamInfo param_info)
        {
            param_mappings.Add(param_name, param_info);
        }

        public override string ToString()
        {
            // For class_path "A.B" with parameters x and y, the result is "A.B [x,y]".
            string param_name_list = string.Join(",", param_mappings.Keys);
            return class_path + " [" + param_name_list + "]";
        }
    }

    public class ParamInfo
    {
        public string member_name = "";
        public string desc = "";
        public Type converter_type = null;

        public override string ToString()
        {
            return member_name + " [" + desc + "]";
        }
    }

    /// <summary>
    /// Accepts a lowercase "0x" prefix for hex and otherwise decimal, so "0x1F" and "31" both give
    /// 31, while "0X1F" and "-1" are rejected.
    /// </summary>
    public class UIntConverter : ScriptParamConverter
    {
        public bool is_valid(string input)
        {
            input = input.Trim();
            uint s = 0;
            if (input.StartsWith("0x"))
            {
                if (!uint.TryParse(input.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out s))
                    return false;
            }
            else
            {
                if (!uint.TryParse(input, out s))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the same parsing rules as is_valid, throwing ArgumentException where is_valid would
        /// return false; the boxed result is a uint.
        /// </summary>
        public object Convert(string input)
        {
            input = input.Trim();
            uint s = 0;
            if (input.StartsWith("0x"))
            {
                if (!uint.TryParse(input.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out s))
                    throw new ArgumentException("");
            }
            else
            {
                if (!uint.TryParse(input, out s))
                    throw new ArgumentException("");
            }
            return s;
        }
    }

    /// <summary>
    /// Accepts true, false or empty text in any case; empty text counts as true, and " False "
    /// converts to false.
    /// </summary>
    public class BoolConverter : ScriptParamConverter
    {
        public bool is_valid(string input)
        {
            input = input.Trim();
            if (input == null || input == "" || input.ToLower() == "true" || input.ToLower() == "false")
                return true;

            return false;
        }

        public object Convert(string input)
        {
            input = input.Trim();
            if (input == null || input == "" || input.ToLower() == "true")
                return true;
            else
                return false;
        }
    }

}
