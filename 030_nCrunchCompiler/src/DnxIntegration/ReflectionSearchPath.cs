/*
 * Names one type inside one assembly and constructs it on demand. TryCreateInstance returns null
 * when the assembly is null or lacks the type, so a null result means "not found here". A failing
 * constructor is rethrown as a plain Exception carrying the original exception's text.
 */
using System;
using System.Reflection;

using nCrunch.Common;

namespace nCrunch.Compiler.DnxIntegration
{
    public class ReflectionSearchPath
    {
        private Assembly _assembly;
        private string _typeNameWithNamespace;

        public ReflectionSearchPath(Assembly assembly, string typeNameWithNamespace)
        {
            _typeNameWithNamespace = typeNameWithNamespace;
            _assembly = assembly;
        }

        public object TryCreateInstance(object[] constructorParams)
        {
            object constructedInstance;

            if (_assembly == null)
                return null;

            // Passing false makes a missing type return null instead of throwing.
            var targetType = _assembly.GetType(_typeNameWithNamespace, false);

            if (targetType == null)
                return null;

            try
            {
                constructedInstance = Activator.CreateInstance(targetType, constructorParams);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to invoke the constructor: " + ex + ".");
            }

            return constructedInstance;
        }

        public override string ToString()
        {
            // Produces the assembly's location on disk, then " -> ", then the full type name, for
            // example C:\bin\X.dll -> A.B.Type.
            return _assembly.GetLocationOnDisk(true).AbsolutePath + " -> " + _typeNameWithNamespace;
        }
    }
}
