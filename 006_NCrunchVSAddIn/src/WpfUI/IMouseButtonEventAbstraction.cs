/*
 * Wraps a mouse button event behind an interface. It exposes each button's state, the button that
 * changed, positions relative to an input element, switching the cursor between default and hand,
 * and a coverage marker's parent window handle.
 */
using System.Windows;

namespace nCrunch.VSAddIn.WpfUI
{
  public interface IMouseButtonEventAbstraction
  {
    MouseButtonStateAbstraction RightButton { get; }
    MouseButtonStateAbstraction MiddleButton { get; }
    MouseButtonStateAbstraction LeftButton { get; }

    MouseButtonAbstraction ChangedButton { get; }

    Point GetPosition( IInputElement relativeTo );
    Point GetCurrentThreadMousePosition(IInputElement relativeTo);

    void ResetMouseCursor();
    void SetMouseCursorToHand();

    System.IntPtr GetParentHandle( WpfCoverageMarker marker );
  }
}
