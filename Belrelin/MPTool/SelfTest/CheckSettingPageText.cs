/*
 * Checks that every public property reachable from three setting classes has a resource key named
 * "TypeName_PropertyName", printing each missing key to the console. is_in_resource_file clears
 * the visited list and walks each root type, descending into property types that have their own
 * properties, except arrays, strings and TLVCollection. set_csharp_resource_module must be called
 * first, since the walk looks up keys through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Belrelin.MPTool.SelfTest
{
    /// <summary>
    /// setting page text resources module
    /// </summary>
    public class CheckSettingPageText
    {
        public void set_csharp_resource_module(ICSharpResource cs_res)
        {
            this.cs_res = cs_res;
        }

        /// <summary>
        /// recursively check whether class member properties are all in CSharp resources file
        /// </summary>
        public bool recusive_check_prop_in_csharp_res(Type type)
        {
            // A type already visited counts as passing, which stops cycles and repeated reports.
            if (checked_type.Contains(type)) return true;
            checked_type.Add(type);

            // A missing key clears the flag but the loop goes on, so one run prints every missing
            // key.
            bool found = true;
            foreach (PropertyInfo prop in type.GetProperties())
            {
                string prop_name = type.Name + "_" + prop.Name;
                // check key name of property
                if (!cs_res.contains_name(prop_name))
                {
                    Console.WriteLine("No " + prop_name);
                    found = false;
                }
                // check child type of property
                PropertyInfo[] children = prop.PropertyType.GetProperties();
                if (children.Length != 0 &&
                    !prop.PropertyType.IsArray &&
                    prop.PropertyType != typeof(TLVCollection) &&
                    prop.PropertyType != typeof(string))
                {
                    found &= recusive_check_prop_in_csharp_res(prop.PropertyType);
                }
            }

            return found;
        }

        public bool is_in_resource_file()
        {
            bool found = true;

            // Clearing here lets a later call check all types again.
            checked_type.Clear();
            found &= recusive_check_prop_in_csharp_res(typeof(MPSettingTester));
            found &= recusive_check_prop_in_csharp_res(typeof(MPSettingGlobal));
            found &= recusive_check_prop_in_csharp_res(typeof(MPSettingCustomize));

            return found;
        }

        private ICSharpResource cs_res = null;
        public List<Type>  checked_type = new List<Type>();
    }
}
