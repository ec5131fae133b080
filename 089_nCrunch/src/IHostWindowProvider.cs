/// <summary>
/// Supplies an IHostWindow to callers that need a host window.
/// </summary>
internal interface IHostWindowProvider
{
    IHostWindow GetHostWindow();
}
