using System;
using System.Reflection;

namespace Belrelin.DI
{
    /// <summary>
    /// Reflection lookups resolved through DIMgr, so tests can hand in a fake that limits the
    /// assemblies and types MpTaskRegistry scans.
    /// </summary>
    public class ReflectionService
    {
        public virtual Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public virtual Type[] GetTypes(Assembly assembly)
        {
            return assembly.GetTypes();
        }
    }
}
