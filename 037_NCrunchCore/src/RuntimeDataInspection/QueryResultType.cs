namespace nCrunch.Core.RuntimeDataInspection
{
    public enum QueryResultType
    {
        Successful,
        Error,
        Cancelled,
        /// <summary>
        /// The query was answered from a query run again (its earlier data was out of date).
        /// </summary>
        Requeried,

        // Other names callers use for the same results.
        Success = Successful,
        Result = Successful,
        Failed = Error,
        Failure = Error
    }
}
