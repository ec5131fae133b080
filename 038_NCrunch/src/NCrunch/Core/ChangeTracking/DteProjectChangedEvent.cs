/*
 * Event carrying which project file changed, the source of the change, and optionally the
 * project's new build XML; its summary is just the project path.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Core.ChangeTracking
{
    public class DteProjectChangedEvent : SharedEvent
    {
        /// <summary>
        /// newProjectXml may be omitted, leaving NewProjectXml null, so consumers must handle
        /// missing XML.
        /// </summary>
        public DteProjectChangedEvent(FilePath projectFilePath, ProjectChangeSource projectChangeSource, BuildXml newProjectXml = null)
        {
            ProjectFilePath = projectFilePath;
            NewProjectXml = newProjectXml;
            ProjectChangeSource = projectChangeSource;
        }

        public ProjectChangeSource ProjectChangeSource { get; private set; }

        public FilePath ProjectFilePath { get; private set; }

        public BuildXml NewProjectXml { get; private set; }

        protected override string GetEventSummary()
        {
            // Throws if the event was built with a null path.
            return this.ProjectFilePath.ToString();
        }
    }
}
