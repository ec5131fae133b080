namespace nCrunch.Common.Logging
{
    public enum LogVerbosity
    {
        Detailed = 0,
        Medium = 1,
        /// <summary>
        /// Values rise with importance, from Detailed at zero to Summary at three.
        /// </summary>
        High = 2,
        Summary = 3,
        /// <summary>
        /// As a configured verbosity, lets no line through.
        /// </summary>
        None = 4,
        /// <summary>
        /// Below Detailed: only asked for by name (it turns on .NET host tracing in the task runners).
        /// </summary>
        Debug = -1,

        // Other names callers use for the same levels.
        Trace = Detailed,
        Highest = Detailed,
        Diagnostic = Detailed,
        Diagnostics = Detailed,
        Verbose = Detailed,
        Low = Detailed,
        TestLocationTracking = Detailed,
        Everything = Detailed,
        Spam = Detailed,
        Traffic = Detailed,
        Advanced = Detailed,
        Base = Detailed,
        Details = Detailed,
        Interesting = Detailed,
        Normal = Medium,
        Info = Medium,
        Information = Medium,
        Standard = Medium,
        AllExcludingTracing = Medium,
        Common = Medium,
        Default = Medium,
        Minimal = Medium,
        Warning = High,
        Error = High,
        Errors = High,
        WarningVerbose = High,
        DetailedError = High,
        Quiet = Summary,
        Public = Summary,
        Silent = None
    }
}
