/*
 * Builds and holds the table that maps script names to task classes and their parameters, found by
 * reflection over the assembly that declares CliScriptTaskBase. A task class is included when it
 * carries CliScriptDescAttribute. Each of its fields or properties marked with
 * CliScriptParamDescAttribute becomes a named parameter, optionally with a converter type. The
 * table is built on first use of CliScriptModule.Inst; CliCmd_SCRIPT_RUN then looks up names here,
 * creates the class and assigns values through the named converter or as raw strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Belrelin
{
    namespace CLI
    {

        /// <summary>
        /// AllowMultiple is set, but the mapping reads only the first CliScriptDescAttribute on a
        /// class.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]


        public class CliScriptDescAttribute : System.Attribute
        {
            public string ScriptName { get; private set; }
            public string Desc { get; private set; }
            public CliScriptDescAttribute(string script_name, string desc)
            {
                ScriptName = script_name;
                Desc = desc;
            }
        }

        [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
        public class CliScriptParamDescAttribute : System.Attribute
        {
            public string ParamName { get; private set; }
            public string Desc { get; private set; }
            public Type Converter { get; private set; }

            /// <summary>
            /// converter must name a type that implements ScriptParamConverter and has a
            /// parameterless constructor, because script creation instantiates it with Activator
            /// and casts it.
            /// </summary>
            public CliScriptParamDescAttribute(string param_name, string desc,Type converter = null)
            {
                ParamName = param_name;
                Desc = desc;
                Converter = converter;
            }
        }

        public class CliScriptModule
        {
            // This dictionary's key is cli-script, Valude is a ScriptInfo object. 
            Dictionary<string, ScriptInfo> script_mapping = new Dictionary<string, ScriptInfo>();

            /// <summary>
            /// Lookup is by exact, case-sensitive name, since the dictionary uses the default
            /// string comparer.
            /// </summary>
            public bool IsScriptExist(string task_name)
            {
                return script_mapping.ContainsKey(task_name);
            }

            public ScriptInfo FindScriptInfo(string task_name)
            {
                if (!IsScriptExist(task_name))
                {
                    throw new ArgumentException("no Type Corresponding to " + task_name);
                }

                return script_mapping[task_name];
                
            }

            private static CliScriptModule g_instance = null;
            /// <summary>
            /// Built on first access and then cached. If building throws, for example on a
            /// duplicate name, the exception leaves this getter and g_instance stays null, so the
            /// next access tries again.
            /// </summary>
            static public CliScriptModule Inst
            {
                get
                {
                    if(g_instance == null)
                    {
                        g_instance = InitScriptModuleDirect();
                    }

                    return g_instance;
                }
            }

            static private CliScriptModule InitScriptModuleDirect()
            {
                var spendtime_begin = DateTime.Now;

                CliScriptModule csm = new CliScriptModule();

                // generate scirpt mapping
                var multi_script_class = from t in Assembly.GetAssembly(typeof(CliScriptTaskBase)).GetTypes()
                                         where t.IsSubclassOf(typeof(CliScriptTaskBase))
                                         select t;

                // Only classes deriving from CliScriptTaskBase in that one assembly are scanned;
                // types in other assemblies are never mapped.
                var multi_script_class_arr = multi_script_class.ToArray();

                foreach (var type in multi_script_class_arr)
                {
                    var si = new ScriptInfo();
                    si.class_path = type.FullName;

                    object[] objAttrs = type.GetCustomAttributes(typeof(CliScriptDescAttribute), false);
                    // A class without the script attribute is left out of the mapping, so it can't
                    // be run by name.
                    if (objAttrs.Length < 1)
                    {
                        continue;
                    }

                    var desc = objAttrs[0] as CliScriptDescAttribute;
                    si.script_name = desc.ScriptName;
                    si.desc = desc.Desc;

                    // Public and non-public instance members are both searched, so a private field
                    // can be a script parameter as long as it carries CliScriptParamDescAttribute.
                    MemberInfo[] members = type.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    
                    foreach(var member in members)
                    {
                        if (!(member is FieldInfo) && !(member is PropertyInfo))
                        {
                            continue;
                        }

                        var field_attr = member.GetCustomAttribute<CliScriptParamDescAttribute>();
                        if (field_attr == null)
                        {
                            continue;
                        }

                        si.AddParamInfo(field_attr.ParamName,new ParamInfo() 
                        { member_name = member.Name, desc = field_attr.Desc, converter_type = field_attr.Converter });
                    }
                    // Dictionary.Add throws ArgumentException when two classes use the same script
                    // name; AddParamInfo does the same for a parameter name repeated within one
                    // class.
                    csm.script_mapping.Add(desc.ScriptName, si);
                }

                var spendtime_end = DateTime.Now;
                var spend_time = spendtime_end - spendtime_begin;

                Console.WriteLine("Create script mapping: {0}ms", spend_time.TotalMilliseconds);

                return csm;
            }

            /// <summary>
            /// Writes a listing of the scanned task classes to path as XML; classes lacking the
            /// script attribute are still listed, under a placeholder script name.
            /// </summary>
            private static void SaveScriptMappingXml(string path)
            {
                XML.CliScriptMappings mappings = new XML.CliScriptMappings();

                // generate scirpt mapping
                var multi_script_class = from t in Assembly.GetAssembly(typeof(CliScriptTaskBase)).GetTypes()
                                         where t.IsSubclassOf(typeof(CliScriptTaskBase))
                                         select t;

                var multi_script_class_arr = multi_script_class.ToArray();

                foreach (var type in multi_script_class_arr)
                {
                    XML.CliScriptMappings.Script elem = new XML.CliScriptMappings.Script();
                    elem.class_path = type.FullName;

                    object[] objAttrs = type.GetCustomAttributes(typeof(CliScriptDescAttribute), false);
                    if (objAttrs.Length < 1)
                    {
                        elem.script_name = "!This script has no class mapping!";
                        mappings.infos.Add(elem);

                        continue;
                    }

                    var desc = objAttrs[0] as CliScriptDescAttribute;
                    elem.script_name = desc.ScriptName;
                    elem.desc = desc.Desc;

                    MemberInfo[] members = type.GetMembers(BindingFlags.Public | BindingFlags.NonPublic);

                    foreach (var member in members)
                    {
                        if (!(member is FieldInfo) && !(member is PropertyInfo))
                        {
                            continue;
                        }

                        var param_elem = new XML.CliScriptMappings.Param();
                        var attr = member.GetCustomAttribute<CliScriptParamDescAttribute>();
                        param_elem.field_property_name = member.Name;
                        param_elem.param_name = attr.ParamName;
                        param_elem.desc = attr.Desc;

                        elem.param.Add(param_elem);
                    }

                    mappings.infos.Add(elem);
                }

                File.WriteAllText(path, mappings.ToXml());
            }

        }
        // Got script's info by Reflection
        public class ScriptInfo
        {
            public string script_name = "";
            public string class_path = "";
            public string desc = "";
            Dictionary<string, ParamInfo> param_mappings = new Dictionary<string, ParamInfo>();

            public bool IsParamExist(string param_name)
            {
                return param_mappings.ContainsKey(param_name);
            }

            /// <summary>
            /// Throws ArgumentException for an unknown name, so callers test IsParamExist first, as
            /// create_script_instance does.
            /// </summary>
            public ParamInfo GetParamInfo(string param_name)
            {
                if(!IsParamExist(param_name))
                {
                    throw new ArgumentException("\"" + param_name + "\" is not a valid parameter in \"" + script_name + "\"");
                }
                return param_mappings[param_name];
            }

            public void AddParamInfo(string param_name, ParamInfo param_info)
            {
                param_mappings.Add(param_name, param_info);
            }

            public override string ToString()
            {
                // Example: class Ns.Task with parameters addr and size prints as Ns.Task
                // [addr,size].
                var param_names = string.Join(",", param_mappings.Keys);

                return class_path + " [" + param_names + "]";
            }

        }

        /// <summary>
        /// Links a script parameter name to the field or property that receives it; a null
        /// converter_type means the raw string is assigned.
        /// </summary>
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

        public class UIntConverter : ScriptParamConverter
        {
            public bool is_valid(string input)
            {
                input = input.Trim();
                uint ret = 0;
                // After trimming, only a lowercase 0x prefix selects hex: "0x1F" is 31 and "31" is
                // 31, while "0X1F" falls to the decimal parse and is rejected.
                if(input.StartsWith("0x"))
                {
                    if (!uint.TryParse(input.Substring(2),System.Globalization.NumberStyles.HexNumber, null, out ret))
                    {
                        return false;
                    }
                }
                else
                {
                    if (!uint.TryParse(input,out ret))
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Uses the same parsing as is_valid but throws ArgumentException where is_valid
            /// returns false. The result is a boxed uint, so the target member must accept a uint.
            /// </summary>
            public object Convert(string input)
            {
                input = input.Trim();
                uint ret = 0;
                if (input.StartsWith("0x"))
                {
                    if (!uint.TryParse(input.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out ret))
                    {
                        throw new ArgumentException("");
                    }
                }
                else
                {
                    if (!uint.TryParse(input, out ret))
                    {
                        throw new ArgumentException("");
                    }
                }
                return ret;
            }
        }


        public class BoolConverter : ScriptParamConverter
        {
            public bool is_valid(string input)
            {
                // if input is valid for this converter, return true, otherwise return false;
                input = input.Trim();
                
                // Blank text and true in any case count as true, and false in any case counts as
                // false; anything else, such as yes, is invalid.
                bool is_true = (input == null || input == "" || input.ToLower() == "true");
                bool is_false = (input.ToLower() == "false");


                return is_true | is_false;
            }

            public object Convert(string input)
            {
                // convert input to designate type object;
                input = input.Trim();
                // Convert does not re-check validity: any text other than blank or true, invalid
                // input included, yields false.
                if(input == null || input == "" || input.ToLower() == "true")
                {
                    return true;
                }
                return false;
                
            }
        }
    }
}
