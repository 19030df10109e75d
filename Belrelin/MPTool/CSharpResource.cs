/*
 * Gives one lazily created shared instance that reads strings from the
 * RennoDor.Properties.Resources resource set in this type's own assembly, loaded reflection-only.
 * Both lookups go through that one ResourceManager, and a name counts as present only when its
 * lookup returns a non-null string.
 */
using System;
using System.Text;

namespace Belrelin.MPTool
{
	public class CSharpResource : ICSharpResource
	{
		private System.Resources.ResourceManager resources = null;
		System.Globalization.CultureInfo cn_culture;

		private static CSharpResource g_instance = null;
		private CSharpResource()
		{
			cn_culture = new System.Globalization.CultureInfo("zh-CN");

			String class_path = "RennoDor.Properties.Resources";
			String assembly_path = GetType().Assembly.ToString();
			resources = new System.Resources.ResourceManager(class_path, System.Reflection.Assembly.ReflectionOnlyLoad(assembly_path));
		}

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
		}

		public bool contains_name(String name)
		{
			return (resources?.GetString(name)) != null;
		}
		public String value(String name)
		{
			return resources?.GetString(name);
		}
	}
}
