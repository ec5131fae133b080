/*
 * Turns the notice that all initial projects were added into an all-projects-added event,
 * published through the shared event router for its subscribers.
 */
using nCrunch.Client.Configuration;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Compiler.Cheetah;
using nCrunch.Core.Threading;
using Microsoft.VisualStudio.Shell;

namespace nCrunch.VSAddIn.Synchronisation
{
    public class ProjectLoadingEventSequencer
    {
        private void OnAllInitialProjectsAdded(AllInitialProjectsAddedEvent initialProjectsAddedEvent)
        {
            // The incoming event's contents are not used; a new event with no data is published in
            // its place.
            EventRouter.Publish(new AllProjectsAddedEvent());
        }
    }
}
