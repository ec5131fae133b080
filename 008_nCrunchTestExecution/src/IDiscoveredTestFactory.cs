/*
 * Contract for turning framework tests found in a reflected assembly into discovered tests for a
 * given test component.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
    public interface IDiscoveredTestFactory
    {
        IEnumerable<DiscoveredTest> CreateDiscoveredTests(ReflectedAssembly assembly, IEnumerable<FrameworkTest> tests, ComponentUniqueName testComponentUniqueName);
    }
}
