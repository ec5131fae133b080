namespace nCrunch.Core.TestManagement
{
    /// <summary>
    /// Chooses whether a framework's tests are found by static analysis, by dynamic analysis, or
    /// not at all.
    /// </summary>
    public enum TestFrameworkUtilisationType
    {
        UseStaticAnalysis,
        UseDynamicAnalysis,
        Disabled,

        // The names the framework modules give these choices. A framework whose discoverer loads
        // the test assembly in the task runner needs dynamic analysis; one read from CIL, static.
        StaticAnalysis = UseStaticAnalysis,
        DynamicAnalysis = UseDynamicAnalysis,
        RequiredByTests = UseDynamicAnalysis,
        OnlyRunTestsWhenUserRequests = UseDynamicAnalysis,
        DoesNotContainTests = Disabled,
        Ignore = Disabled,
        None = Disabled,
        // Gallio's (found by loading the assembly) and MSpec's (read from CIL when enabled).
        Dynamic = UseDynamicAnalysis,
        AllTests = UseStaticAnalysis,
        NoTests = Disabled
    }
}
