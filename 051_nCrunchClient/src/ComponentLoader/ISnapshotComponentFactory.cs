/*
 * Builds snapshot components from a project's build XML, given project and solution paths, extra
 * solution-level files, the IDE and the build engine.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core;

namespace nCrunch.Client.ComponentLoader
{
    public interface ISnapshotComponentFactory
    {
        SnapshotComponent[] CreateComponentsFromXml(FilePath projectFilePath, BuildXml projectXml, FilePath solutionFilePath, string[] additionalFilesToIncludeAtSolutionLevel, bool isLoadedFromFile, IDEDescriptor ideDescriptor, BuildEngineId buildEngineId);
    }
}
