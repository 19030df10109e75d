using System;
using System.Collections.Concurrent;

namespace Belrelin.DI
{
    /// <summary>
    /// Holds one registered object per type: services by their type, static functions by their delegate type.
    /// Registering a type again replaces what was there.
    /// </summary>
    public static class DIMgr
    {
        private static readonly ConcurrentDictionary<Type, object> registry = new ConcurrentDictionary<Type, object>();

        public static T get<T>()
        {
            if (registry.TryGetValue(typeof(T), out object obj))
            {
                return (T)obj;
            }
            throw new InvalidOperationException($"DIMgr: nothing is registered for {typeof(T).FullName}");
        }

        public static void register_service_by_instance<T>(T instance)
        {
            registry[typeof(T)] = instance;
        }

        public static void register_static_function<TDelegate>(TDelegate func) where TDelegate : Delegate
        {
            registry[typeof(TDelegate)] = func;
        }
    }
}
