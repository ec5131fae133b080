/*
 * Declares the factory that turns the framework tests found in a reflected assembly into
 * discovered tests for the given test component unique name.
 */
using nCrunch.Common;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;
using System.Collections.Generic;

namespace nCrunch.TestExecution
{
    public interface IDiscoveredTestFactory
    {
        IEnumerable<DiscoveredTest> CreateDiscoveredTests(ReflectedAssembly assembly, IEnumerable<FrameworkTest> tests, ComponentUniqueName testComponentUniqueName);
    }
}
