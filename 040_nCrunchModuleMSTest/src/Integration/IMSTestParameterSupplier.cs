/*
 * Contract for producing the MSTest test cases of a fixture method at run time.
 */
using System.Collections.Generic;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSTest.Integration
{
    public interface IMSTestParameterSupplier
    {
        IEnumerable<MSTestTestCase> GetParameters(ReflectedType fixtureType, ReflectedMethod method, MSTestNames names);
    }
}
