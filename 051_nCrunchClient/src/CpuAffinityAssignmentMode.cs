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
        Disabled
    }
}
