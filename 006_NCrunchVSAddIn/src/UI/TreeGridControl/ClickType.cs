namespace nCrunch.VSAddIn.UI.TreeGridControl
{
  /// <summary>
  /// Click kinds distinguished by the tree grid for selection.
  /// </summary>
  public enum ClickType : int
  {
    LeftClick = 0,
    RightClick = 1,
    ShiftClick = 2,
    ControlClick = 3,
  }
}
