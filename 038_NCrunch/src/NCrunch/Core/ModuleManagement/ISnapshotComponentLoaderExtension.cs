/*
 * Extension hooks around snapshot component loading: one adjusts load parameters and custom
 * environment variables before loading, the other gets build analysis results and a load-time
 * manipulator afterwards.
 */
using System.Collections.Generic;

using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler;

namespace nCrunch.Core.ModuleManagement
{
    public interface ISnapshotComponentLoaderExtension : IModuleExtension
    {
        void PrepareComponentForLoad(SnapshotComponent component, ComponentLoadParameters loadParameters, IList<CustomVariable> customEnvironmentVariables);
        void ProcessComponentAfterLoad(SnapshotComponent component, ComponentBuildAnalysisResult analysisResult, ComponentLoader.ComponentLoadTimeManipulator componentManipulator);
    }
}
