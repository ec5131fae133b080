/*
 * Routed event that carries one solution file path, set once by the constructor and read-only
 * afterwards, and that gives no summary text of its own.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.Settings
{
    public class ClientSnapshotSettingsLoadedEvent : RoutedEvent
    {
        public ClientSnapshotSettingsLoadedEvent(FilePath solutionFilePath)
        {
            SolutionFilePath = solutionFilePath;
        }

        public FilePath SolutionFilePath { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
