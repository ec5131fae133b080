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
        Undetermined
    }
}
