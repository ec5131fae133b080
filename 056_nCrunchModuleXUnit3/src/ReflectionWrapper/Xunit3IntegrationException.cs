/*
 * Signals a mismatch between this module and a loaded xunit v3 assembly. The static helper always
 * throws, with a message holding this module's assembly version, the xunit assembly's version and
 * the given detail.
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
            throw new Xunit3IntegrationException("This version of NCrunch ("+ typeof(Xunit3Assemblies).GetTypeInfo().Assembly.GetName().Version + ") is not compatible with this version of Xunit (" + xunit3Assembly.GetName().Version + ").  " + message);
        }
    }
}
