/*
 * Routed event that carries a Workspace, and uses that workspace's directory path as its event
 * summary.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Compiler.Workspacing;

namespace nCrunch.Core.WorkspaceManagement
{
    public class WorkspaceDeletedEvent : RoutedEvent
    {
        public WorkspaceDeletedEvent(Workspace workspace)
        {
            Workspace = workspace;
        }

        public Workspace Workspace { get; private set; }

        protected override string GetEventSummary()
        {
            return Workspace.Path.ToString();
        }
    }
}
