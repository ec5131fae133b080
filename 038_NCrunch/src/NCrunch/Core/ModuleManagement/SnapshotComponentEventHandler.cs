/*
 * Serializable base whose three virtual properties each supply the handler for one snapshot
 * component event. Every property returns null here, so a subclass overrides only the events it
 * handles.
 */
using System;

namespace nCrunch.Core.ModuleManagement
{
    [Serializable]
    public class SnapshotComponentEventHandler
    {
        public virtual Compiler.BuildTimeSnapshotComponentEventSet.OnPrepareProjectForBuildDelegate PrepareProjectForBuildHandler => null;

        public virtual CoreSnapshotComponentEventSet.OnPrepareRuntimeEnvironmentProcessLoadParametersDelegate PrepareRuntimeEnvironmentProcessLoadParametersHandler => null;

        public virtual CoreSnapshotComponentEventSet.OnProcessBuildOutputDelegate ProcessBuildOutputHandler => null;
    }
}
