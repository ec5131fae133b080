/*
 * Provides one button that alternates between collapsing and expanding every node of the test
 * tree, keeping the white parts of its image transparent.
 */
using System;
using System.Drawing;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
  public class CollapseAllMenuOption : TestsWindowMenuOption
  {
    /// <summary>
    /// Starts false, so the first click collapses; it flips after every click, so each click does
    /// the opposite of the previous one.
    /// </summary>
    private bool _expanding = false;

    public override void ToolWindowMenuCreated()
    {
      base.ToolWindowMenuCreated();
      // Set after the base has created the item, since _toolMenuItem does not exist before that
      // call.
      _toolMenuItem.ImageTransparentColor = Color.White;
    }

    protected override string GetOptionText()
    {
      return "Expand/Collapse All";
    }

    protected override int GetOptionImageIndex()
    {
      return 21;
    }

    protected override void OptionSelected(object sender, EventArgs e)
    {
      if (_expanding)
      {
        Window.TestTree.ExpandAll();
      }
      else
      {
        Window.TestTree.CollapseAll();
      }

      _expanding = !_expanding;
    }
  }
}
