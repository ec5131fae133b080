/*
 * Holds one activity on a grid node: id, display name, progress text, the client it applies to and
 * a background flag, all set only by the constructor.
 */
using nCrunch.Core.Grid;

namespace nCrunch.Client.Grid
{
    public class ClientNodeActivity
    {
        public ClientNodeActivity(int id, string name, string progress, GridClientDescription applicableClient, bool isBackgroundActivity)
        {
            Id = id;
            Name = name;
            Progress = progress;
            ApplicableClient = applicableClient;
            IsBackgroundActivity = isBackgroundActivity;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Progress is kept as text rather than a number, so its format is left to whoever builds
        /// the activity.
        /// </summary>
        public string Progress { get; private set; }

        public GridClientDescription ApplicableClient { get; private set; }
        public bool IsBackgroundActivity { get; private set; }
    }
}
