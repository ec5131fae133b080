namespace nCrunch.Core.RuntimeDataInspection
{
    public enum QueryResultType
    {
        Successful,
        Error,
        Cancelled
    }
}
