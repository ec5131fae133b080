/*
 * Lets callers feed Rider mouse input into a WPF element tree, then ask which elements the pointer
 * is currently over.
 */
using System.Windows;
using nCrunch.RiderIntegration.Events;

namespace nCrunch.RiderIntegration.Editor.Rdi
{
    public interface IWpfMouseSimulator
    {
        public void HandleMouseEvent(RiderRdiMouseEvent mouseEvent);
        
        public void HandleMouseLeaveEvent();

        public bool IsElementsUnderTheCursor<T>();

        public bool IsMouseOver(UIElement uiElement);

        LogicalElementNode LogicalRootNode { get; }
    }
}
