/*
 * Holds the two callbacks a snapshot component can expose to core processing. One adjusts process
 * load parameters for a runtime environment using flattened dependencies. The other receives build
 * output. Either field may be left unassigned.
 */
using System;
using nCrunch.Compiler;
using nCrunch.Core.ProcessManagement;

namespace nCrunch.Core.ModuleManagement
{
    [Serializable]
    public class CoreSnapshotComponentEventSet
    {
        [Serializable]
        public delegate void OnPrepareRuntimeEnvironmentProcessLoadParametersDelegate( SnapshotComponent component, 
            FlattenedComponentDependencies componentDependencies, 
            ProcessLoadParameters processLoadParameters );

        [Serializable]
        public delegate void OnProcessBuildOutputDelegate( SnapshotComponent component, BuildOutput buildOutput );

        public OnPrepareRuntimeEnvironmentProcessLoadParametersDelegate OnPrepareRuntimeEnvironmentProcessLoadParameters;

        public OnProcessBuildOutputDelegate OnProcessBuildOutput;
    }
}
