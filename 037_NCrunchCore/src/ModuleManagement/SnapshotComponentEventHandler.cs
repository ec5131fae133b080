/*
 * Base for supplying snapshot component event handlers. Every property returns null, and
 * subclasses override only the handlers they provide, using the delegate types declared by the
 * event set classes.
 */
using System;
using nCrunch.Compiler;

namespace nCrunch.Core.ModuleManagement
{
    [Serializable]
    public class SnapshotComponentEventHandler
    {
        public virtual BuildTimeSnapshotComponentEventSet.OnPrepareProjectForBuildDelegate PrepareProjectForBuildHandler => null;

        public virtual CoreSnapshotComponentEventSet.OnPrepareRuntimeEnvironmentProcessLoadParametersDelegate PrepareRuntimeEnvironmentProcessLoadParametersHandler => null;

        public virtual CoreSnapshotComponentEventSet.OnProcessBuildOutputDelegate ProcessBuildOutputHandler => null;
    }
}
