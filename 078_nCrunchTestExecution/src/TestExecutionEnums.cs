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
        MTA,
        Inherited
    }

    public enum PlatformType
    {
        DotNetClassic,
        DotNetCore,

        // The names other parts use for the same platforms.
        AnyCpu = DotNetClassic,
        Standard = DotNetClassic,
        NetCore = DotNetCore
    }

    public enum TestDiscoveryMode : byte
    {
        /// <summary>
        /// Stored as a byte; keep these values fixed.
        /// </summary>
        Dynamic = 0,
        OptimisedStatic = 1,

        // The names the framework modules give their discoverers. Those that load the test assembly
        // and ask the framework run in the test runner process (Dynamic); those that read the
        // assembly's metadata (CIL) run in the build's static analysis (OptimisedStatic).
        Default = Dynamic,
        DynamicAnalysis = Dynamic,
        Discover = Dynamic,
        SecondaryProcess = Dynamic,
        SecondaryAppDomain = OptimisedStatic,
        StaticAnalysis = OptimisedStatic,
        Fast = OptimisedStatic,
        PreEmptiveReflectionOnly = OptimisedStatic
    }
}
