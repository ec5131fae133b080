/*
 * Contract for expanding one test method into its individual MSTest test cases.
 */
using System.Collections.Generic;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSTest.Integration
{
    public interface IMSTestTestCaseResolver
    {
        IList<MSTestTestCase> ResolveTestCasesFromTestMethod(ReflectedMethod method);
    }
}
