/*
 * Builds MSTest test cases from a dynamic data member named by assembly, type and member name. The
 * type is loaded by name, an open generic is swapped for its closed form from the fixture's
 * inheritance, and a method or property getter of that name is found and invoked as a static,
 * parameterless member. IEnumerable<object[]> results give one case per array; other sequences
 * give one case per item, with TestDataRow items unpacked and ignored rows skipped. A failed check
 * writes to the console and returns null.
 */
using nCrunch.Common;
using nCrunch.TestExecution.Reflection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace nCrunch.Module.MSTest.Integration
{
    [Serializable]
    public class MSTestDynamicDataParameterSupplier : IMSTestParameterSupplier
    {
        private string _assemblyName;
        private string _typeName;
        private string _methodName;

        private MSTestDynamicDataParameterSupplier()
        {            
        }

        public MSTestDynamicDataParameterSupplier(string assemblyName, string typeName, string methodName)
        {
            _assemblyName = assemblyName;
            _typeName = typeName;
            _methodName = methodName;
        }

        public string MethodName => _methodName;

        public IEnumerable<MSTestTestCase> GetParameters(ReflectedType fixtureType, ReflectedMethod method, MSTestNames names)
        {
            var dataSourceEnumerableMethod = tryResolveDynamicDataSourceMethod(fixtureType);
            if (dataSourceEnumerableMethod == null)
                return null;

            if (!dataSourceEnumerableMethod.IsStatic)
            {
                Console.WriteLine("Dynamic data source method must be static");
                return null;
            }

            // Invoke receives a null argument list, so only parameterless members can be called.
            if (dataSourceEnumerableMethod.GetParameters().Length != 0)
            {
                Console.WriteLine("Dynamic data source method must not have parameters");
                return null;
            }

            var datasourceMethodResults = dataSourceEnumerableMethod.Invoke(null, null);
            // Each array becomes the full argument list, e.g. new object[] { 1, "a" } gives a
            // two-argument case; through covariance an IEnumerable<string[]> also takes this path.
            if (!(datasourceMethodResults is IEnumerable<object[]> enumerable))
            {               
                if (!(datasourceMethodResults is IEnumerable propertyResult))
                {
                    Console.WriteLine("Dynamic data source method must return an IEnumerable containing valid parameters");
                    return null;
                }

                var testCases = new List<MSTestTestCase>();
                // Each item becomes a one-argument case: an IEnumerable<int> of 1 and 2 gives
                // cases [1] and [2], and a null item gives [null].
                foreach (var item in propertyResult)
                {
                    var data = new[] { item };
                    string displayName = null;

                    if (item != null)
                    {
                        var typeName = item.GetType().FullName;
                        // TestDataRow<T> is recognised by the prefix of its generic type name, and
                        // its members are read through reflection, so no compile-time reference to
                        // that type is needed.
                        if (typeName.StartsWith("Microsoft.VisualStudio.TestTools.UnitTesting.TestDataRow`1"))
                        {
                            var ignoreMessage = item.GetType().GetProperty("IgnoreMessage").GetValue(item, null);
                            // Any non-null IgnoreMessage drops the row, so it yields no test case.
                            if (ignoreMessage != null)
                                continue; // This row has been disabled
                            
                            var value = item.GetType().GetProperty("Value").GetValue(item, null);

                            if (value == null)
                                data = new object[1];
                            else if (value.GetType().FullName.StartsWith("System.ValueTuple"))
                            {
                                data = getDataValuesFromTuple(value);
                            }
                            else
                            {
                                data = new[] { value };
                            }

                            displayName = (string)item.GetType().GetProperty("DisplayName").GetValue(item, null);
                        }
                    }

                    testCases.Add(new MSTestTestCase(data, displayName));                        
                }

                return testCases.ToArray();
            }

            return enumerable.Select(a => new MSTestTestCase(a, null)).ToArray();
        }

        /// <summary>
        /// Tuples longer than seven keep the rest in an eighth field that is itself a tuple, so
        /// after seven fields the next one is flattened recursively: (1, …, 9) has Item1..Item7 and
        /// Rest (8, 9), giving [1..9]. This relies on GetFields listing Item1..Item7 before Rest.
        /// </summary>
        private object[] getDataValuesFromTuple(object value)
        {
            const int MAX_TUPLE_DEPTH = 7;
            var testDataValues = new List<object>(12);
            var valueTupleFields = value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            var depth = 0;

            foreach (var valueTupleField in valueTupleFields)
            {
                if (depth == MAX_TUPLE_DEPTH)
                {
                    var tupleValue = valueTupleField.GetValue(value);

                    testDataValues.AddRange(getDataValuesFromTuple(tupleValue));
                    break;
                }

                testDataValues.Add(valueTupleField.GetValue(value));
                depth++;
            }

            return testDataValues.ToArray();
        }

        private MethodInfo tryResolveDynamicDataSourceMethod(ReflectedType fixtureType)
        {
            var assembly = NCrunchAssembly.Load(new AssemblyName(_assemblyName));

            var type = assembly.GetType(_typeName);

            // An open generic type cannot be invoked, so it is swapped for the closed type in the
            // fixture's inheritance whose full name, cut at the first "[", equals the
            // definition's, e.g. "Ns.Base`1[[System.Int32, ...]]" matches "Ns.Base`1".
            if(type.IsGenericTypeDefinition)
            {
                // We need to locate the concrete type if it exists in the inheritance tree of this fixture or in any interfaces its implementing
                bool found = false;
                foreach(var fixtureInheritanceType in fixtureType.GetInheritance())
                {
                    var fixtureInheritanceUnderlyingType = (Type)fixtureInheritanceType.UnderlyingType;
                    if(fixtureInheritanceUnderlyingType.IsGenericType && fixtureInheritanceType.FullName.GetAllTextBeforeSubstring("[") == type.FullName)
                    {
                        type = fixtureInheritanceUnderlyingType;

                        found = true;
                        break;
                    }
                }

                if(!found)
                {
                    Console.WriteLine("MSTest does not support DynamicDataSource methods that reference methods on generic classes that exist outside the test fixture's inheritance structure.");
                    return null;
                }
            }

            // Methods are searched first, across public, non-public, instance and static members
            // plus inherited statics; the first name match wins, even an instance or parameterised
            // one that GetParameters later rejects.
            foreach(var typeMethod in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
            {
                if(typeMethod.Name == _methodName)
                    return typeMethod;
            }

            // Falls back to a property through the getter name the compiler emits, e.g. "get_Data"
            // for a property named Data.
            var propertyMethodName = "get_" + _methodName;

            foreach (var typeMethod in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
            {
                if (typeMethod.Name == propertyMethodName)
                    return typeMethod;
            }

            Console.WriteLine("Unable to resolve dynamic data source method: " + _typeName + "::" + _methodName);
            return null;
        }

        /// <summary>
        /// Only checks that a member resolves, not that it is static and parameterless, so true
        /// does not ensure GetParameters returns cases.
        /// </summary>
        public bool ExistsForFixture(ReflectedType fixtureType)
        {
            return tryResolveDynamicDataSourceMethod(fixtureType) != null;
        }
    }
}
