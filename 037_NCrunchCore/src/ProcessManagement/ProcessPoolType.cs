namespace nCrunch.Core.ProcessManagement
{
    /// <summary>
    /// None means the process is not pooled.
    /// </summary>
    public enum ProcessPoolType
    {
        None,
        Compile,
        Test,
        /// <summary>
        /// One pool shared by every kind of hosted process (the Rider engine host).
        /// </summary>
        SharedPool,

        // Other names callers use for the same kinds.
        TestRunner = Test
    }
}
