/*
 * Declares a contract for building a snapshot component from project XML, with solution path and
 * extra solution-level files.
 */
namespace nCrunch.Core.ComponentLoader
{
    public interface ISnapshotComponentFactory
    {
        SnapshotComponent CreateSnapshotComponentFromXml(string projectFilePath, string projectXml, string solutionFilePath, string[] additionalFilesToIncludeAtSolutionLevel, bool isLoadedFromFile);
    }
}
