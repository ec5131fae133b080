/*
 * An engine hosted in the IDE or a satellite process: it is initialised with IDE, solution, config
 * and UI state, enabled, told its owner process id and given an event pump on a named IPC channel.
 */
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Client.EngineHosting
{
    public interface IHostedEngine
    {
        void Initialise(IDEDescriptor? ideDescriptor, string engineInitialiserQualifiedTypeName, FilePath solutionFilePath, bool monitorExecution, bool readOnlyConfig, UI.UIState uiState, FilePath[] assembliesResidentInIDE);
        bool IsHostedInSatelliteProcess { get; set; }
        void EnableEngine();
        void SetOwnerProcessId(int ownerProcessId);
        void StartEventPump(string ipcName);
    }
}
