namespace nCrunch.Client.EngineModes
{
    public enum EngineModeScope
    {
        /// <summary>
        /// Gives the scope in which an engine mode is stored.
        /// </summary>
        SnapshotShared,
        SnapshotUser,
        Global,
        Undetermined,

        /// <summary>
        /// The console tool's name for a user's own modes.
        /// </summary>
        Personal = SnapshotUser,
        UI = Undetermined
    }
}
