namespace nCrunch.Core.ProcessManagement
{
    /// <summary>
    /// None means the process is not pooled.
    /// </summary>
    public enum ProcessPoolType
    {
        None,
        Compile,
        Test
    }
}
