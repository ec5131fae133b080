/*
 * Forwards each overridden RemoteBuildRunner member to an IRemoteProxyCommunicator, passing the
 * current member's name from MethodBase.GetCurrentMethod and its arguments in an object array,
 * then casting the returned object to the member's declared type. Property getters pass null for
 * arguments, and setters pass the assigned value in a one-element array. RemoteProxyCommunicator
 * must be assigned before any forwarded member is used.
 */
using System.Reflection;
using nCrunch.Common.Ipc;
using nCrunch.Common.IO;

namespace nCrunch.Compiler
{
    public class RemoteBuildRunnerProxy : RemoteBuildRunner, ICompositionProxyCommunicator
    {
        public override ComponentBuildAnalysisResult AnalyseComponentBuild(ComponentLoadParameters parameters)
        {
            return (ComponentBuildAnalysisResult)RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, new object[] { parameters });
        }

        public override BuildOutput Build(ComponentBuildParameters parameters)
        {
            return (BuildOutput)RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, new object[] { parameters });
        }

        public override FilePath BuildableProjectAssemblyPath
        { 
            // Inside an accessor the reported name carries the get_ or set_ prefix, such as
            // get_MSBuildDirectory, so getter and setter calls are told apart.
            get { return (FilePath)RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, null); }
            set { RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, new object[] { value });  }
        }

        public override DirectoryPath MSBuildDirectory
        { 
            get { return (DirectoryPath)RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, null); }
            set { RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, new object[] { value });  }
        }

        public override string BuildableProjectTypeName
        { 
            get { return (string)RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, null); }
            set { RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, new object[] { value });  }
        }

        public override void PerformPostProcessingOfBuiltAssembly(ComponentInstrumentationParameters instrumentationParameters, BuildOutput output,nCrunch.Compiler.CapacityAllocation.IBackgroundTaskProcessor backgroundTaskProcessor)
        {
            // The result of Invoke is discarded because this method returns void.
            RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, new object[] { instrumentationParameters, output,backgroundTaskProcessor });
        }

        public IRemoteProxyCommunicator RemoteProxyCommunicator { get; set; }
    }
}
