/// <summary>
/// Declares a value source that can report readiness, hand out a value as an object, and reset.
/// </summary>
internal interface IValueSource
{
    bool IsReady();
    object GetValue();
    void Reset();
}
