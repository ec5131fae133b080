/*
 * Holds two serializable delegate fields that callers fill to receive per-component callbacks. One
 * fires while a component's runtime process load parameters are prepared, with its flattened
 * dependencies, and the other fires with a component's build output.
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
        public delegate void OnPrepareRuntimeEnvironmentProcessLoadParametersDelegate(SnapshotComponent component, FlattenedComponentDependencies componentDependencies, ProcessLoadParameters processLoadParameters);

        public OnPrepareRuntimeEnvironmentProcessLoadParametersDelegate OnPrepareRuntimeEnvironmentProcessLoadParameters;

        [Serializable]
        public delegate void OnProcessBuildOutputDelegate(SnapshotComponent component, BuildOutput buildOutput);

        public OnProcessBuildOutputDelegate OnProcessBuildOutput;
    }
}
