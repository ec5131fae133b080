/*
 * Standard sender-and-EventArgs callback signalling that something in the tree grid needs
 * resizing.
 */
using System;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public delegate void RequiresResizeHandler(object sender, EventArgs e);
}
