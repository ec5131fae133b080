/*
 * Rider engine that skips the base setup: Initialise only stores the descriptor, loads test
 * framework descriptions from a service locator that must already hold the manager, and subscribes
 * to SystemDisabledEvent. Shutdown does nothing, so it never exits the process.
 */
using System;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core.Events;
using nCrunch.Core.TestManagement;

namespace nCrunch.Client.EngineHosting;

public class RiderHostedEngine : HostedEngine
{
    public override void Initialise(IDEDescriptor? ideDescriptor, string engineInitialiserQualifiedTypeName, FilePath solutionFilePath, bool monitorExecution, bool readOnlyConfig, UIState uiState, FilePath[] assembliesResidentInIDE)
    {
        IdeDescriptor = ideDescriptor;

        ServiceLocator.Get<ITestFrameworkDescriptionManager>().EnsureDescriptionsAreLoaded();

        EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled);
    }

    protected override IEventPreserializer CreateEventPump(string ipcName)
    {
        // StartEventPump reaches this through the base class, so it must not be called here.
        throw new Exception("We shouldn't create an EventPump");
    }

    protected override void Shutdown()
    {
    }
}
