/*
 * Builds the list of parameterised test cases for a reflected test method from the method's own
 * attributes. Each attribute matching the DataRow name yields one case whose parameters and
 * display name come from the attribute object's Data and DisplayName properties, read by
 * reflection. Each attribute implementing the data-source interface has its GetData method
 * invoked, and its GetDisplayName method when present, giving one case per returned parameter set.
 * An exception from a data-source attribute discards every case collected so far and leaves one
 * case carrying the exception text, while later attributes still add their cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestDynamicTestCaseResolver : IMSTestTestCaseResolver
    {
        /// <summary>
        /// Static caches shared by all instances: each is filled from the runtime type of the first
        /// attribute object seen and then reused on every later call.
        /// </summary>
        private static PropertyInfo _displayNameProperty;
        private static PropertyInfo _dataRowDataProperty;

        private MSTestNames _names;

        public MSTestDynamicTestCaseResolver(MSTestNames names)
        {
            _names = names;
        }

        public IList<MSTestTestCase> ResolveTestCasesFromTestMethod(ReflectedMethod method)
        {
            var testCases = new List<MSTestTestCase>();

            foreach (var methodAttribute in method.AttributesWithoutInheritance)
            {
                // The continue keeps a DataRow attribute from also being handled by the
                // data-source branch below.
                if (methodAttribute.IsOfTypeNameOrDescendedFromTypeName(_names.DataRow))
                {
                    testCases.Add(new MSTestTestCase(resolveDataRowParameters(methodAttribute), resolveDataRowDisplayName(methodAttribute)));
                    continue;
                }

                if (methodAttribute.AttributeType.ImplementsTypeOrInterface(_names.ITestDataSource))
                {
                    Exception exception = null;

                    try
                    {
                        // The match is by name and a single parameter through the attribute type's
                        // inheritance, and the test method's underlying method is passed as the
                        // only argument.
                        var getDataMethod = methodAttribute.AttributeType.GetMethodsWithNonRepeatingInheritance(m => m.ParameterCount == 1 && m.Name == "GetData").FirstOrDefault();

                        if (getDataMethod == null)
                            throw new UserException("Cannot find GetData method when resolving test case parameters");

                        var parameterSets = (IEnumerable<object[]>)getDataMethod.UnderlyingMethod.Invoke(methodAttribute.AttributeObject, new object[] { method.UnderlyingMethod });
                        var displayMethod = methodAttribute.AttributeType.GetMethodsWithNonRepeatingInheritance(m => m.ParameterCount == 2 && m.Name == "GetDisplayName").FirstOrDefault();

                        foreach (var parameterSet in parameterSets)
                        {
                            // Without a two-parameter GetDisplayName, each case from this
                            // attribute gets a null display name.
                            string displayName = displayMethod == null
                                ? null
                                : (string)displayMethod.UnderlyingMethod.Invoke(methodAttribute.AttributeObject, new object[] { method.UnderlyingMethod, parameterSet });

                            testCases.Add(new MSTestTestCase(parameterSet, displayName));
                        }
                    }
                    catch (Exception exc)
                    {
                        exception = exc;
                    }

                    // For example, if the enumeration yields two sets and then throws, those two
                    // cases and any earlier DataRow cases are removed, leaving only the error
                    // case.
                    if (exception != null)
                    {
                        testCases.Clear();
                        testCases.Add(new MSTestTestCase(exception.ToString()));
                    }
                }
            }

            return testCases;
        }

        private string resolveDataRowDisplayName(ReflectedAttribute dataRowAttribute)
        {
            if (_displayNameProperty == null)
                _displayNameProperty = dataRowAttribute.AttributeObject.GetType().GetProperty("DisplayName");

            return (string)_displayNameProperty.GetValue(dataRowAttribute.AttributeObject, null);
        }

        private object[] resolveDataRowParameters(ReflectedAttribute dataRowAttribute)
        {
            if (_dataRowDataProperty == null)
                _dataRowDataProperty = dataRowAttribute.AttributeObject.GetType().GetProperty("Data");

            return (object[])_dataRowDataProperty.GetValue(dataRowAttribute.AttributeObject, null);
        }
    }
}
