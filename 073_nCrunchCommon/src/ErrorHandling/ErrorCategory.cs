namespace nCrunch.Common
{
    /// <summary>
    /// What kind of failure an error report describes. UnexpectedException marks faults in the
    /// product itself, which are the ones kept for bug reports.
    /// </summary>
    public enum ErrorCategory
    {
        Internal = 0,
        UnexpectedException = 1,
        InternalError = 2,
        AssertFailure = 3,
        General = 4,
        Default = 5,
        Regular = 6,
        Diagnostic = 7,
        User = 8,
        Analysis = 9,
        Other = 10,
        License = 11,
        Misc = Other
    }
}
