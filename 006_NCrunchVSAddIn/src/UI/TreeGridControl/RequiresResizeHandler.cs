/*
 * Standard sender and EventArgs signature for events that signal a resize is needed.
 */
using System;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
  public delegate void RequiresResizeHandler( object sender, EventArgs e );
}
