/// <summary>
/// Declares one member that hands out an IValueSource instance.
/// </summary>
internal interface IValueSourceProvider
{
    IValueSource GetValueSource();
}
