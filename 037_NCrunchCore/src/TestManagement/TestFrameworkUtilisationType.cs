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
        Disabled
    }
}
