/*
 * Hooks a platform into the build. PrepareForProcessing takes the source component, and
 * ProcessSuccessfulBuildOutput takes a component, its build output and the component references.
 */
using System.Collections.Generic;
using nCrunch.Compiler;

namespace nCrunch.Core.PlatformTypes
{
    public interface IPlatformBuildExtender
    {
        void PrepareForProcessing(SnapshotComponent sourceComponent);
        
        void ProcessSuccessfulBuildOutput(
            SnapshotComponent component,
            BuildOutput buildOutput,
            IList<ComponentReference> componentReferences);
    }
}
