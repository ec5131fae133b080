/*
 * Declares how a test's timeout is resolved from its class and method signature.
 */
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
    public interface ITestTimeoutResolver
    {
        ResolvedTimeout GetTestTimeout(ClassMethodSignature classMethod);
    }
}
