/*
 * Stands in for FrameworkDescriptionResolver by forwarding GetDescriptionForEachFramework to the
 * remote communicator and casting the reply to FrameworkDescriptionData.
 */
namespace nCrunch.Core.TestManagement
{
    using System.Reflection;

    using nCrunch.Common.ModuleManagement;
    using nCrunch.Common.Ipc;
    using nCrunch.Compiler;
    using nCrunch.TestExecution.Frameworks;

    public class FrameworkDescriptionResolverProxy : FrameworkDescriptionResolver, ICompositionProxyCommunicator
    {
        public IRemoteProxyCommunicator RemoteProxyCommunicator { get; set; }

        public override FrameworkDescriptionData GetDescriptionForEachFramework(ModuleExtensionReference[] testFrameworkExtensionReferences)
        {
            // RemoteProxyCommunicator must be set first; the current method's name and the
            // references, as the single argument, identify the call on the remote side.
            return (FrameworkDescriptionData) RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, new[] { testFrameworkExtensionReferences });
        }
    }
}
