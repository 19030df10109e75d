/*
 * Runs a packaging self-test that checks each public property of three settings classes, and of
 * the property types they reach, has a resource string named TypeName_PropertyName. Missing names
 * are printed to the console, the result becomes exit code 0 on success or -1 on failure, and the
 * console can pause before returning.
 */
using Belrelin.GUI;
using Belrelin.Lib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Belrelin.SelfTest
{
	public class CheckSettingPageText
	{
		public ICSharpResource csharp_resource_module = null;
		public void set_csharp_resource_module(ICSharpResource cs_res)
		{
			this.csharp_resource_module = cs_res;
		} // set_csharp_resource_module
		/// <summary>
		/// Types already walked, cleared by is_in_resource_file; a revisit returns true at once,
		/// which also stops recursion on cyclic property types.
		/// </summary>
		public List<Type> checked_type = new List<Type>();
		public Boolean recusive_check_prop_in_csharp_res(Type type)
		{
			if (checked_type.Contains(type))
			{
				return true;
			}
			checked_type.Add(type);
			Boolean b = true;

			foreach (PropertyInfo prop in type.GetProperties())
			{
				String full_prop_name = type.Name + "_" + prop.Name;
				if (!csharp_resource_module.contains_name(full_prop_name))
				{
					Console.WriteLine("No " + full_prop_name);
					b = false;
				}
				// Arrays, TLVCollection and String have public properties of their own but are not
				// walked. The &= keeps walking after a failure so that each missing name gets
				// printed.
				PropertyInfo[] children_prop = prop.PropertyType.GetProperties();
				if (children_prop.Length > 0)
				{
					if (!prop.PropertyType.IsArray
						&& (prop.PropertyType != typeof(TLVCollection))
						&& (prop.PropertyType != typeof(String)))
					{
						b &= recusive_check_prop_in_csharp_res(prop.PropertyType);
					} // if
				} // if
			} // foreach

			return b;
		} // recusive_check_prop_in_csharp_res
		public Boolean is_in_resource_file()
		{
			Boolean b = true;
			checked_type.Clear();
			b &= recusive_check_prop_in_csharp_res(typeof(MPStTest));
			b &= recusive_check_prop_in_csharp_res(typeof(MPStOthers));
			b &= recusive_check_prop_in_csharp_res(typeof(MPStStorage));

			return b;
		} // is_in_resource_file
	} // CheckSettingPageText

	// The self-test component is mainly used to detect whether the program is packaged correctly and other functions are functional to run correctly
	// Result return 0 to -1
	public class MpToolSelfTest
	{
		CheckSettingPageText check_setting_page_text;
		MpToolSelfTest()
		{
			check_setting_page_text = new CheckSettingPageText();
			// Names are checked against the shared resource lookup over this assembly's embedded
			// resources.
			check_setting_page_text.set_csharp_resource_module(CSharpResource.Inst);
		}
		static MpToolSelfTest g_instance = null;
		public static MpToolSelfTest Inst
		{
			get
			{
				if (g_instance == null)
				{
					g_instance = new MpToolSelfTest();
				}

				return g_instance;
			} // get
		} // Shared

		public const String PAUSE_IN_THE_END_ATTR = "PAUSE_IN_THE_END";
		public const Int32 PAUSE_IN_THE_END_ATTR_INDEX = 1;
		public Int32 run(String[] argv)
		{
			Console.OutputEncoding = System.Text.Encoding.UTF8;

			// Needs at least three arguments with the second exactly PAUSE_IN_THE_END: {"a",
			// "PAUSE_IN_THE_END", "b"} pauses while {"a", "PAUSE_IN_THE_END"} does not.
			Boolean b_pause_in_end = argv.Length > 2
				&& argv[PAUSE_IN_THE_END_ATTR_INDEX] == PAUSE_IN_THE_END_ATTR;

			Boolean b = run_body();

			if (b)
			{
				Console.WriteLine("##### All self-test success #####");
			}
			else
			{
				Console.WriteLine("\n##### Self-test failure #####");
			}

			if (b_pause_in_end)
			{
				Console.WriteLine();
				Console.Write("Please press any key to continue...");
				Console.ReadKey();
				Console.WriteLine();
			}

			return (b) ? 0 : -1;
		} // run

		private Boolean run_body()
		{
			Boolean b = true;

			b &= check_setting_page_text.is_in_resource_file();
			return b;
		} // run_body
	} // MpToolSelfTest
} // Belrelin
