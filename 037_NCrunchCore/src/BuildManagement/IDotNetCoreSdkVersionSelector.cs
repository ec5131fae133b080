/*
 * Contract for applying a chosen .NET Core SDK version to a process's load parameters.
 */
using nCrunch.Common;
using nCrunch.Compiler;
using nCrunch.Core.ProcessManagement;

namespace nCrunch.Core.BuildManagement
{
    public interface IDotNetCoreSdkVersionSelector
    {
        void OverrideDotNetCoreSdkForProcess(DotNetCoreSdkVersion dotNetCoreSdkVersion, ProcessLoadParameters parameters, IDEDescriptor ideDescriptor);
    }
}
