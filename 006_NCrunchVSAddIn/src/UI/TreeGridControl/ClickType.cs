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
    /// <summary>
    /// A plain left click, the same value as LeftClick.
    /// </summary>
    Click = LeftClick,
    /// <summary>
    /// The press that starts a drag, given to the object being dragged.
    /// </summary>
    OnDown = 4,
  }
}
