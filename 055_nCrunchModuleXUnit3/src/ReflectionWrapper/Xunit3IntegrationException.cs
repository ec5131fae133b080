/*
 * Raised by the reflection wrappers when an xUnit v3 member cannot be found. The helper always
 * throws, embedding this module's assembly version and the given xUnit assembly's version.
 */
using System;
using System.Reflection;

namespace nCrunch.Module.XUnit3.ReflectionWrapper
{
    public class Xunit3IntegrationException : Exception
    {
        public Xunit3IntegrationException(string message) : base(message)
        {
        }

        public static void ThrowVersionIncompatibilityException(Assembly xunit3Assembly, string message)
        {
            throw new Xunit3IntegrationException($"This version of NCrunch ({typeof(Xunit3Assemblies).GetTypeInfo().Assembly.GetName().Version}) is not compatible with this version of Xunit ({xunit3Assembly.GetName().Version}).  {message}");
        }
    }
}
