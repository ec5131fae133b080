/// <summary>
/// Contract for any object that exposes a single parameterless Reset operation.
/// </summary>
internal interface IRefreshable
{
    void Reset();
}
