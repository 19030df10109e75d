using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Belrelin.XML
{
    /// <summary>
    /// Marks a method that XmlSer calls on an object once it has been deserialized. The method
    /// takes no parameter or one StreamingContext.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class AfterXmlDeserializedAttribute : Attribute
    {
    }

    public static class DeserializationHelper
    {
        public static void InvokeAfterXmlDeserialized(object obj)
        {
            foreach (var method in obj.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.GetCustomAttribute<AfterXmlDeserializedAttribute>() == null)
                {
                    continue;
                }
                var args = method.GetParameters().Length == 0 ? new object[0] : new object[] { new StreamingContext(StreamingContextStates.Other) };
                try
                {
                    method.Invoke(obj, args);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    // The hook's own exception is what the caller should see.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
        }
    }
}
