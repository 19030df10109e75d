using System;

namespace Belrelin.DI
{
    /// <summary>
    /// Creates objects whose class the caller names, passing the constructor arguments on.
    /// </summary>
    public static class ClassProxyMgr
    {
        public static T create<T>(params object[] args)
        {
            return (T)Activator.CreateInstance(typeof(T), args);
        }
    }
}
