/*
 * Shared event carrying the project file path and visible target framework of a removed component;
 * its summary text is the project path alone, not the framework.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.Model.ModelEvents
{
    public class ComponentRemovedSimplifiedEvent : SharedEvent
    {
        public ComponentRemovedSimplifiedEvent(FilePath projectFilePath, string visibleTargetFramework)
        {
            ProjectFilePath = projectFilePath;
            VisibleTargetFramework = visibleTargetFramework;
        }

        public string VisibleTargetFramework { get; private set; }

        public FilePath ProjectFilePath { get; private set; }

        protected override string GetEventSummary()
        {
            return ProjectFilePath.ToString();
        }
    }
}
