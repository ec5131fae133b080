namespace nCrunch.Client
{
    /// <summary>
    /// Sets which processes receive CPU affinity assignment.
    /// </summary>
    public enum CpuAffinityAssignmentMode
    {
        IdeOnly,
        NCrunchOnly,
        Mixed,
        Disabled,

        // The IDE's own name: both the IDE's and the engine's processes get the cores their settings give them.
        Automatic = Mixed
    }
}
