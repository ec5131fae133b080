/*
 * Holds an assembly name and a class-and-method signature, then on request loads that assembly,
 * finds the named method by reflection and calls it to get the argument rows for data-driven test
 * cases. Each rule the method breaks is reported on the console and yields null rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSTest.Integration
{
    [Serializable]
    public class MSTestDynamicDataSourceMethod
    {
        private string _assemblyName;
        private ClassMethodSignature _method;

        private MSTestDynamicDataSourceMethod()
        {
        }

        public MSTestDynamicDataSourceMethod(string assemblyName, ClassMethodSignature method)
        {
            _assemblyName = assemblyName;
            _method = method;
        }

        public string MethodName => _method.MethodName;

        /// <summary>
        /// Returns one object array per test case. It returns null when the method cannot be found,
        /// is not static, takes parameters, or returns something other than a sequence of object
        /// arrays.
        /// </summary>
        public IEnumerable<object[]> TryGetAllTestCaseParameters()
        {
            var method = tryResolveDynamicDataSourceMethod();
            if (method == null)
                return null;

            if (!method.IsStatic)
            {
                Console.WriteLine("Dynamic data source method must be static");
                return null;
			}

            if (method.GetParameters().Length != 0)
            {
                Console.WriteLine("Dynamic data source method must not have parameters");
                return null;
            }

            // The static and parameterless checks above are what make the null target and null
            // argument list valid here.
            var methodResult = method.Invoke(null, null);

            if (!(methodResult is IEnumerable<object[]>))
            {
                Console.WriteLine("Dynamic data source method must return an IEnumerable<object[]>");
                return null;
            }

            return methodResult as IEnumerable<object[]>;
        }

        /// <summary>
        /// Loads the assembly by its display name and looks up the class by its namespace-qualified
        /// name. GetMethods lists only public methods, and overloads are not told apart: the first
        /// public method whose name matches is returned.
        /// </summary>
        private MethodInfo tryResolveDynamicDataSourceMethod()
        {
            var declaringType = Assembly.Load(new AssemblyName(_assemblyName)).GetType(_method.ClassNameWithNamespace);
            var methodInfo = declaringType.GetMethods();

            foreach (var method in methodInfo)
            {
                if (method.Name == _method.MethodName)
                    return method;
            }

            Console.WriteLine("Unable to resolve dynamic data source method: " + _method);
            return null;
        }
    }
}
