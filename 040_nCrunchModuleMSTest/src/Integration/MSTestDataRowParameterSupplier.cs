/*
 * Produces the test cases for one test method by handing the method to an
 * MSTestDynamicTestCaseResolver built with the given MSTest names and returning its results
 * unchanged.
 */
using nCrunch.TestExecution.Reflection;
using System;
using System.Collections.Generic;

namespace nCrunch.Module.MSTest.Integration
{
    [Serializable]
    public class MSTestDataRowParameterSupplier : IMSTestParameterSupplier
    {
        public IEnumerable<MSTestTestCase> GetParameters(ReflectedType fixtureType, ReflectedMethod method, MSTestNames names)
        {
            var resolver = new MSTestDynamicTestCaseResolver(names);
            return resolver.ResolveTestCasesFromTestMethod(method);
        }
    }
}
