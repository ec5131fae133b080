/*
 * Shared event reporting that a project file changed. It carries where the change came from,
 * optional new project XML and a force-reload flag, all fixed in the constructor.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Core.ChangeTracking
{
    public class ProjectChangedEvent : SharedEvent
    {
        public ProjectChangedEvent(FilePath projectFilePath, ProjectChangeSource projectChangeSource, BuildXml newProjectXml = null, bool forceReload = false)
        {
            ProjectFilePath = projectFilePath;
            ProjectChangeSource = projectChangeSource;
            NewProjectXml = newProjectXml;
            ForceReload = forceReload;
        }
        public FilePath ProjectFilePath { get; private set; }
        public ProjectChangeSource ProjectChangeSource { get; private set; }
        public BuildXml NewProjectXml { get; private set; }
        public bool ForceReload { get; private set; }

        protected override string GetEventSummary()
        {
            // The summary is just the project file path.
            return ProjectFilePath.ToString();
        }
    }
}
