/*
 * Wraps a tool window frame so callers need only show it.
 */
namespace nCrunch.Client
{
    public interface IVsWindowFrameWrapper
    {
        void Show();
    }
}
