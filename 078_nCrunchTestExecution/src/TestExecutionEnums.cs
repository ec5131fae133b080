namespace nCrunch.TestExecution
{
    /// <summary>
    /// Unknown covers the case where no apartment state is set.
    /// </summary>
    public enum ApartmentState
    {
        STA,
        MTA,
        Unknown
    }

    public enum ThreadApartmentState
    {
        STA,
        MTA
    }

    public enum PlatformType
    {
        DotNetClassic,
        DotNetCore
    }

    public enum TestDiscoveryMode : byte
    {
        /// <summary>
        /// Stored as a byte; keep these values fixed.
        /// </summary>
        Dynamic = 0,
        OptimisedStatic = 1
    }
}
