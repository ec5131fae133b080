/*
 * A control that can be told to scroll; no argument gives a direction or distance.
 */
namespace nCrunch.VSAddIn.UI.TextDisplayControl
{
    public interface IScrollableControl
    {
        void Scroll();
    }
}
