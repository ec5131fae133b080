/*
 * Extension methods for a DevExpress TreeList: saving and restoring its full layout as text,
 * moving and showing its customization form, colouring it from the config, and rebinding it to new
 * data. Rebinding keeps selection, focus, expansion, focused column and scroll position. Rebinding
 * and FlattenTree share the recursive pre-order walk in treeSelector. Rebinding matches old nodes
 * to new ones by the Id of their ITreeNode data records, so each bound record must implement
 * ITreeNode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DevExpress.Utils;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using nCrunch.Common;
using nCrunch.Core.Configuration;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI
{
    public static class TreeListExtensions
    {
        /// <summary>
        /// Returns every node, descendants included, in the pre-order produced by treeSelector.
        /// </summary>
        public static IList<TreeListNode> FlattenTree(this TreeList tree) => treeSelector(tree.Nodes);

        /// <summary>
        /// Serialises the full layout through an in-memory stream; any exception is logged and the
        /// empty string is returned instead.
        /// </summary>
        public static string GetLayoutData(this TreeList tree)
        {
            var result = String.Empty;

            try
            {
                var stream = new MemoryStream();
                tree.SaveLayoutToStream(stream, OptionsLayoutBase.FullLayout);

                // Saving leaves the position at the end of the stream, so without rewinding
                // ReadToEnd would read nothing.
                stream.Position = 0;

                var reader = new StreamReader(stream);

                result = reader.ReadToEnd();
            }
            catch (Exception e)
            {
                ServiceLocator.Get<IErrorLogger>().LogException(e);
            }

            return result;
        }

        /// <summary>
        /// Inverse of GetLayoutData: writes the text into a memory stream and restores the layout
        /// from it; any exception is logged rather than thrown to the caller.
        /// </summary>
        public static void SetLayoutData(this TreeList tree, string data)
        {
            try
            {
                var stream = new MemoryStream();
                var writer = new StreamWriter(stream);

                writer.Write(data);
                // StreamWriter buffers what it writes; without Flush the stream could still be
                // empty when the tree reads it.
                writer.Flush();

                // Rewind so the restore reads the text from its start rather than from the end
                // where writing stopped.
                stream.Position = 0;

                tree.RestoreLayoutFromStream(stream, OptionsLayoutBase.FullLayout);
            }
            catch (Exception e)
            {
                ServiceLocator.Get<IErrorLogger>().LogException(e);
            }
        }

        public static void FixUpCustomizationFormPositioning(this TreeList tree)
        {
            var parent = tree.CustomizationForm.Handle;

            do
                parent = Win32.GetParent(parent);
            while (parent != IntPtr.Zero);

            Win32.SetParent(tree.CustomizationForm.Handle, parent);

            // The customization form is placed at position (0,0), then shown and activated so it
            // has focus.
            tree.CustomizationForm.Left = 0;
            tree.CustomizationForm.Top = 0;

            tree.CustomizationForm.Show();
            tree.CustomizationForm.Activate();
        }

        /// <summary>
        /// Builds four colours from the config's ARGB integers: background and text directly, a
        /// line colour from Tint of the text colour with the background at 50, and a border colour
        /// from Tint of the background with the text at 25. Plain, odd, even and empty areas use
        /// the background; focused, selected and hidden-selection rows use the border colour as
        /// their background so they stand apart.
        /// </summary>
        public static void BindColors(this TreeList tree, ICrunchConfig config)
        {
            var backgroundColor = System.Drawing.Color.FromArgb(config.ToolWindowBackgroundColor);
            var textColor = System.Drawing.Color.FromArgb(config.ToolWindowTextColor);
            var lineColor = System.Drawing.Color.FromArgb(new LightweightColor(config.ToolWindowTextColor).Tint(new LightweightColor(config.ToolWindowBackgroundColor), 50).ToArgb());
            var borderColor = System.Drawing.Color.FromArgb(new LightweightColor(config.ToolWindowBackgroundColor).Tint(new LightweightColor(config.ToolWindowTextColor), 25).ToArgb());

            tree.Appearance.TreeLine.BackColor = lineColor;
            tree.Appearance.TreeLine.BackColor2 = lineColor;
            tree.Appearance.TreeLine.ForeColor = lineColor;
            // Each Use* flag is set explicitly so the colours assigned above are the ones the tree
            // applies for this element.
            tree.Appearance.TreeLine.Options.UseBackColor = true;
            tree.Appearance.TreeLine.Options.UseForeColor = true;

            tree.Appearance.FixedLine.BackColor = borderColor;
            tree.Appearance.FixedLine.BackColor2 = borderColor;
            tree.Appearance.FixedLine.BorderColor = borderColor;
            tree.Appearance.FixedLine.ForeColor = textColor;
            tree.Appearance.FixedLine.Options.UseBackColor = true;
            tree.Appearance.FixedLine.Options.UseBorderColor = true;
            tree.Appearance.FixedLine.Options.UseForeColor = true;

            tree.Appearance.Empty.BackColor = backgroundColor;
            tree.Appearance.Empty.BackColor2 = backgroundColor;
            tree.Appearance.Empty.BorderColor = borderColor;
            tree.Appearance.Empty.ForeColor = textColor;
            tree.Appearance.Empty.Options.UseBackColor = true;
            tree.Appearance.Empty.Options.UseBorderColor = true;
            tree.Appearance.Empty.Options.UseForeColor = true;

            tree.Appearance.EvenRow.BackColor = backgroundColor;
            tree.Appearance.EvenRow.BackColor2 = backgroundColor;
            tree.Appearance.EvenRow.BorderColor = borderColor;
            tree.Appearance.EvenRow.ForeColor = textColor;
            tree.Appearance.EvenRow.Options.UseBackColor = true;
            tree.Appearance.EvenRow.Options.UseBorderColor = true;
            tree.Appearance.EvenRow.Options.UseForeColor = true;

            tree.Appearance.FocusedCell.BackColor = borderColor;
            tree.Appearance.FocusedCell.BackColor2 = borderColor;
            tree.Appearance.FocusedCell.BorderColor = borderColor;
            tree.Appearance.FocusedCell.ForeColor = textColor;
            tree.Appearance.FocusedCell.Options.UseBackColor = true;
            tree.Appearance.FocusedCell.Options.UseBorderColor = true;
            tree.Appearance.FocusedCell.Options.UseForeColor = true;

            tree.Appearance.FocusedRow.BackColor = borderColor;
            tree.Appearance.FocusedRow.BackColor2 = borderColor;
            tree.Appearance.FocusedRow.BorderColor = borderColor;
            tree.Appearance.FocusedRow.ForeColor = textColor;
            tree.Appearance.FocusedRow.Options.UseBackColor = true;
            tree.Appearance.FocusedRow.Options.UseBorderColor = true;
            tree.Appearance.FocusedRow.Options.UseForeColor = true;

            tree.Appearance.OddRow.BackColor = backgroundColor;
            tree.Appearance.OddRow.BackColor2 = backgroundColor;
            tree.Appearance.OddRow.BorderColor = borderColor;
            tree.Appearance.OddRow.ForeColor = textColor;
            tree.Appearance.OddRow.Options.UseBackColor = true;
            tree.Appearance.OddRow.Options.UseBorderColor = true;
            tree.Appearance.OddRow.Options.UseForeColor = true;

            tree.Appearance.Row.BackColor = backgroundColor;
            tree.Appearance.Row.BackColor2 = backgroundColor;
            tree.Appearance.Row.BorderColor = borderColor;
            tree.Appearance.Row.ForeColor = textColor;
            tree.Appearance.Row.Options.UseBackColor = true;
            tree.Appearance.Row.Options.UseBorderColor = true;
            tree.Appearance.Row.Options.UseForeColor = true;

            tree.Appearance.SelectedRow.BackColor = borderColor;
            tree.Appearance.SelectedRow.BackColor2 = borderColor;
            tree.Appearance.SelectedRow.BorderColor = borderColor;
            tree.Appearance.SelectedRow.ForeColor = textColor;
            tree.Appearance.SelectedRow.Options.UseBackColor = true;
            tree.Appearance.SelectedRow.Options.UseBorderColor = true;
            tree.Appearance.SelectedRow.Options.UseForeColor = true;

            tree.Appearance.HideSelectionRow.BackColor = borderColor;
            tree.Appearance.HideSelectionRow.BackColor2 = borderColor;
            tree.Appearance.HideSelectionRow.BorderColor = borderColor;
            tree.Appearance.HideSelectionRow.ForeColor = textColor;
            tree.Appearance.HideSelectionRow.Options.UseBackColor = true;
            tree.Appearance.HideSelectionRow.Options.UseBorderColor = true;
            tree.Appearance.HideSelectionRow.Options.UseForeColor = true;

            tree.Appearance.GroupButton.BackColor = backgroundColor;
            tree.Appearance.GroupButton.BackColor2 = backgroundColor;
            tree.Appearance.GroupButton.BorderColor = borderColor;
            // The group button's foreground takes the border colour, not the text colour.
            tree.Appearance.GroupButton.ForeColor = borderColor;
            tree.Appearance.GroupButton.Options.UseBackColor = true;
            tree.Appearance.GroupButton.Options.UseBorderColor = true;
            tree.Appearance.GroupButton.Options.UseForeColor = true;
        }

        /// <summary>
        /// Replaces the data source and then restores the previous view state by matching node Ids.
        /// Everything runs between BeginUpdate and EndUpdate so the tree redraws once, and
        /// EndUpdate sits in finally so an exception does not leave updates suspended.
        /// </summary>
        public static void BindToList(this TreeList tree, System.Collections.IList data, bool autoExpandAllNodes = false)
        {
            tree.BeginUpdate();

            try
            {
                int oldTopVisibleIndex = tree.TopVisibleNodeIndex;

                // Only the first selected node's Id is kept; the new node with that Id gets focus.
                string selectedId = tree.Selection.Count > 0 ? tree.ConvertToStronglyTypedTreeNode(tree.Selection[0]).Id : null;

                var focusedColumn = tree.FocusedColumn;

                // The snapshots must be taken before DataSource is replaced, since assigning it
                // rebuilds the nodes.
                var oldNodes = treeSelector(tree.Nodes);

                var oldSelectedNodeIds = tree.Selection.Cast<TreeListNode>().Select(x => tree.ConvertToStronglyTypedTreeNode(x).Id).ToHashSet();
                HashSet<string> oldExpandedNodeIds = null;

                // When all nodes will be expanded anyway, expanded Ids are not collected and the
                // set stays null.
                if (!autoExpandAllNodes)
                  oldExpandedNodeIds = oldNodes.Where(x => x.Expanded).Select(x => tree.ConvertToStronglyTypedTreeNode(x).Id).ToHashSet();

                tree.DataSource = data;

                var selectedNodes = new List<TreeListNode>();

                foreach (TreeListNode newNode in treeSelector(tree.Nodes))
                {
                    var newTypedNode = tree.ConvertToStronglyTypedTreeNode(newNode);

                    // Short-circuiting keeps the null set from being read when autoExpandAllNodes
                    // is true. A node is expanded when all are requested, when its Id was expanded
                    // before, or when its record sets AutoExpand.
                    if (autoExpandAllNodes || oldExpandedNodeIds.Contains(newTypedNode.Id) || newTypedNode.AutoExpand)
                        newNode.Expanded = true;

                    // Matching is by Id, so if several new records share a previously selected Id,
                    // each of them is selected.
                    if (oldSelectedNodeIds.Contains(newTypedNode.Id))
                        selectedNodes.Add(newNode);

                    // If several new nodes share this Id, the last one visited keeps focus.
                    if (newTypedNode.Id == selectedId)
                        tree.SetFocusedNode(newNode);
                }

                tree.Selection.Set(selectedNodes);

                tree.FocusedColumn = focusedColumn;

                // Set after expansion and selection have been applied, so the earlier scroll
                // position is put back on the final row layout.
                tree.TopVisibleNodeIndex = oldTopVisibleIndex;
            }
            finally
            {
                tree.EndUpdate();
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException for any bound record that does not implement
        /// ITreeNode.
        /// </summary>
        private static ITreeNode ConvertToStronglyTypedTreeNode(this TreeList tree, TreeListNode node)
        {
            return (ITreeNode)tree.GetDataRecordByNode(node);
        }

        /// <summary>
        /// Depth-first pre-order walk: each node comes before its descendants, so root A with
        /// children B and C, followed by root D, yields A, B, C, D. Recursion depth equals tree
        /// depth.
        /// </summary>
        private static IList<TreeListNode> treeSelector(TreeListNodes nodes)
        {
            var list = new List<TreeListNode>();

            foreach (TreeListNode node in nodes)
            {
                list.Add(node);

                if (node.HasChildren)
                    list.AddRange(treeSelector(node.Nodes));
            }

            return list;
        }
    }
}
