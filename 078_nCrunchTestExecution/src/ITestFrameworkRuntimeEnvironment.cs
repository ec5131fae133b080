/*
 * Declares a framework's runtime environment. It is initialised with an environment config and
 * dynamic proxies, runs tests into a given output using an execution map set and an IPC message
 * processor, and reports its default apartment state.
 */
using nCrunch.Common.Ipc;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
    public interface ITestFrameworkRuntimeEnvironment
    {
        void InitialiseFrameworkRuntimeEnvironment(TestEnvironmentConfig testEnvironmentConfig, DynamicProxy[] dynamicProxies);
        void RunTests(TestTaskOutput output, TestExecutionMapSet testMapSet, TestExecutionParameters parameters, IIpcMessageProcessor messageProcessor);
        ApartmentState GetDefaultApartmentState();
    }
}
