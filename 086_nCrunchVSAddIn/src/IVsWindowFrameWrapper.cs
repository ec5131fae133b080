/*
 * Wraps a tool window frame and exposes a single Show operation.
 */
namespace nCrunch.VSAddIn
{
    public interface IVsWindowFrameWrapper
    {
        void Show();
    }
}
