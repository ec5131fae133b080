/*
 * A borderless form shown as a tooltip near the mouse cursor without taking focus. ShowToolTip
 * binds a marker, computes a scaled position, saves it and shows the window. While a marker is
 * bound, a Move handler pins the window to that saved position. CloseToolTip closes and disposes
 * the form. Derived types can override the tooltip type, colour binding and line details; here
 * these default to a line tooltip and empty methods.
 */
namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
  using System.Drawing;
  using System.Linq;
  using System.Windows.Forms;
  using nCrunch.Client.Model.CodeCoverage.UI;
  using nCrunch.Common;
  using nCrunch.VSAddIn.UI.EnvironmentSpecific;

  public class ToolTipWindow : Form
  {
    public ToolTipWindow()
    {
      // Before the first ShowToolTip, TargetMarker is null and moves go through. After that, any
      // move snaps the window back to the saved _left/_top.
      Move +=
        (sender, args) =>
          {
            if(TargetMarker == null)
              return;

            Top = _top;
            Left = _left;
          };
    }

    public virtual MarkerToolTipType ToolTipType => MarkerToolTipType.Line;

    private IUIScaling _uiScaling;
    private int _left;
    private int _top;
    private int _height;
    private int _width;

    protected Graphics Graphics => CreateGraphics();

    protected IUIScaling UIScaling => _uiScaling ?? (_uiScaling = ServiceLocator.Get<IUIScaling>());

    public object TargetMarker { get; private set; }

    public void ShowToolTip(object targetMarker)
    {
      TargetMarker = targetMarker;

      var scale = UIScaling.GetScalingFactor(this);

      // Example: scale 1.5 and cursor X 100 gives left 100 + 30 = 130.
      _left = (int) (Cursor.Position.X + 20*scale); 
      Left = _left;

      // Offset 20 right and 15 down, scaled. If the bottom passes the working-area bottom less a
      // 20 margin, the window is pulled up.
      var top = Cursor.Position.Y + 15*scale;
      var bottom = top + Height;
      var screenHeight = Screen.GetWorkingArea(Cursor.Position).Bottom - 20*scale;
      // Example: working-area bottom 1000 at scale 1 gives a limit of 980. Cursor Y 900 and height
      // 200 give top 915 and bottom 1115. That is past 980, so top becomes 780.
      if (bottom > screenHeight)
        top = screenHeight - Height;

      _top = (int)top; 
      Top = _top;

      // The size is recorded before the first show. If showing changes it, the size is restored,
      // then the window is hidden and shown again.
      if (!Visible)
      {
        _height = Height;
        _width = Width;

        Win32.ShowWindowWithoutActivation(Handle);

        if (Height != _height || Width != _width)
        {
          Height = _height;
          Width = _width;

          Hide();

          Win32.ShowWindowWithoutActivation(Handle);
        }
      }

      Win32.SetWindowPositionWithoutActivation(this);

      // Only the first Panel among the direct child controls is stretched to the window size.
      var dialogWindow = Controls.OfType<Panel>().FirstOrDefault();
      if (dialogWindow != null)
      {
        dialogWindow.Height = Height;
        dialogWindow.Width = Width;
      }
    }

    public void CloseToolTip()
    {
      // The form is disposed right after closing, so each tooltip needs a new instance.
      Close();
      Dispose();
    }

    public virtual void BindToColors()
    {
    }

    /// <summary>
    /// Applies the line details.
    /// </summary>
    /// <param name="markerToolTipSpecification">The marker tool tip specification.</param>
    public virtual void ApplyLineDetails(MarkerToolTipSpecification markerToolTipSpecification)
    {
    }
  }
}
