/*
 * A transient module extension that processes a loaded snapshot component together with its build
 * analysis result and a load-time manipulator, and declares a load-time query type.
 */
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler;
using nCrunch.Core.ComponentLoader;

namespace nCrunch.Core.ModuleManagement
{
    public interface ISnapshotComponentExtension : ITransientModuleExtension
    {
        void ProcessLoadedComponent(SnapshotComponent component, ComponentBuildAnalysisResult analysisResult, ComponentLoadTimeManipulator componentManipulator);
        ModuleTypeReference GetLoadTimeQueryDeclaration();
    }
}
