/*
 * Gives one shared, lazily built lookup of named strings from the resources embedded in this
 * type's own assembly, under the resource set named after the generated Resources class. value
 * returns a string and contains_name tests for one, both through the same ResourceManager.
 */
using System;
using System.Resources;
using System.Globalization;
using System.Reflection;
using Belrelin.MPTool;

namespace Belrelin
{
	public class CSharpResource : ICSharpResource
	{
		ResourceManager resources = null;
		CultureInfo cn_culture;
		private CSharpResource()
		{
			cn_culture = new CultureInfo("zh-CN");

			string ass_name = typeof(Belrelin.MPTool.Properties.Resources).FullName;
			string app_assembly = this.GetType().Assembly.ToString();
			Assembly ems = Assembly.Load(app_assembly);
			resources = new ResourceManager(ass_name, ems);
		}

		static CSharpResource g_instance;
		public static CSharpResource Inst
		{
			get
			{
				if (g_instance == null)
				{
					g_instance = new CSharpResource();
				}

				return g_instance;
			}
		} // Inst

		public String value(String name)
		{
			if (resources == null)
			{
				return null;
			}
			return resources.GetString(name);
		}

		public Boolean contains_name(String name)
		{
			if (resources == null)
			{
				return false;
			}
			// ResourceManager.GetString returns null for an unknown name, so that case gives
			// false.
			return resources.GetString(name) != null;
		}
	}
} // Belrelin
