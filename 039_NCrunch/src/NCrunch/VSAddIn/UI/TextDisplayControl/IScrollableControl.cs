/*
 * Declares a single parameterless Scroll operation for a control to implement.
 */
namespace NCrunch.VSAddIn.UI.TextDisplayControl
{
    public interface IScrollableControl
    {
        void Scroll();
    }
}
