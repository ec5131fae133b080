/// <summary>
/// Contract for a window that reports its visibility, yields untyped state and can show itself.
/// </summary>
internal interface IHostWindow
{
    bool IsVisible();
    object GetState();
    void Show();
}
