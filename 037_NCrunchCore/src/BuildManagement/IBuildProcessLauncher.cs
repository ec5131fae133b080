/*
 * Contract for running component work in a separate process. One call builds a component for a
 * given build engine, grid client and task and returns its BuildOutput. The other analyses a
 * component's build from its load parameters. Both take custom environment variables and an IDE
 * descriptor.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Compiler;
using nCrunch.Core.Grid;

namespace nCrunch.Core.BuildManagement
{
    public interface IBuildProcessLauncher
    {
        BuildOutput BuildComponentInExternalProcess(ComponentBuildParameters buildParameters, BuildEngineId buildEngineId, GridClientId client, IList<CustomVariable> customEnvironmentVariables, Guid taskId, GridClientDescription clientDescription, IDEDescriptor ideDescriptor);
        ComponentBuildAnalysisResult AnalyseComponentBuildInExternalProcess(ComponentLoadParameters parameters, IList<CustomVariable> customEnvironmentVariables, IDEDescriptor ideDescriptor);
    }
}
