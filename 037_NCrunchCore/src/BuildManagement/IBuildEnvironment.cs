/*
 * Contract for building one snapshot component against its already referenced components, for a
 * given grid client and task. It also takes custom environment variables, a platform build
 * extender, the client description, and a flag for extracting coverage report structure.
 */
using System;
using System.Collections.Generic;
using nCrunch.Compiler;
using nCrunch.Core.BuildSandbox;
using nCrunch.Core.Grid;
using nCrunch.Core.PlatformTypes;

namespace nCrunch.Core.BuildManagement
{
    public interface IBuildEnvironment
    {
        void Build(
            SnapshotComponent snapshotComponentToBuild,
            IList<ComponentReference> referencedComponents,
            GridClientId gridClientId,
            IList<CustomVariable> customEnvironmentVariables,
            IPlatformBuildExtender extender,
            Guid taskId,
            GridClientDescription clientDescription,
            bool extractCoverageReportStructure);
    }
}
