/// <summary>
/// Declares a single parameterless Flush operation for implementers to provide.
/// </summary>
internal interface IFlushable
{
    void Flush();
}
