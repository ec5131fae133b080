/*
 * Shows a selector expression tree as an editable WinForms layout and edits the tree in place from
 * the user's choices. SetExpression clears all controls and connector lines, links each node to
 * its parent, works out each node's vertical position, then recursively lays out one row per node
 * with operator pickers between siblings and an "Add Condition" link under each group. Each
 * control stores in its Tag the node or the parent-and-index binding it edits, and the event
 * handlers use it to change the tree. Structural edits then call RebuildKeepingScrollPosition,
 * which runs SetExpression again on the current root. Condition names shown to the user are turned
 * to and from the nested SelectorNode types of Nodes by reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.VSAddIn.UI.EngineModeCustomisation;
using StructuralNode = nCrunch.Client.Model.TestSelectorExpressions.Nodes.StructuralNode;
using True = nCrunch.Client.Model.TestSelectorExpressions.Nodes.True;
using NameAttribute = nCrunch.Client.Model.TestSelectorExpressions.Nodes.NameAttribute;


namespace NCrunch.VSAddIn.UI.EngineModeCustomisation
{
    /// <summary>
    /// Manipulates a SelectorExpression directly via UI, allowing a user to build a new selector
    /// from scratch using correct syntax.  It will bind to an existing selector expression and create associated
    /// UI controls and lines to bind the user-facing UI to the objects instantiated within the expressions.
    /// </summary>
    public class SelectorExpressionBuilder : Panel
    {
        #region stuff to make the scroll bars show up

        /// <summary>
        /// The getter always returns true and the setter discards its value, so scroll bars stay
        /// enabled whatever a caller or designer assigns.
        /// </summary>
        public override bool AutoScroll
        {
            get { return true; }
            set { }
        }

        #endregion

        /// <summary>
        /// Connector segments collected while rendering and painted in OnPaint; SetExpression
        /// empties the list before each rebuild so segments do not pile up.
        /// </summary>
        private readonly IList<Line> _lines = new List<Line>();
        private SelectorNode _rootNode;

        /// <summary>
        /// Raised only when the root object itself is swapped (wrapped, replaced or collapsed), not
        /// when a descendant is edited in place.
        /// </summary>
        public event EventHandler RootNodeChanged;

        #region public functionality

        /// <summary>
        /// This is the root selector that drives everything in the UI.  If null, then all selectors produced by
        /// this UI component will be null.
        /// </summary>
        public SelectorNode RootNode
        {
            get { return _rootNode; }
        }

        /// <summary>
        /// Call this to set a new root for the expression tree that the Builder will use to drive the UI
        /// presented to a user.
        /// </summary>
        /// <param name="rootNode">the new root node</param>
        public void SetExpression(SelectorNode rootNode)
        {
            _rootNode = rootNode;
            // Old lines and controls are dropped first because every rebuild recreates the whole
            // layout from the tree; a null root leaves the panel empty, with no "Add Condition"
            // link.
            _lines.Clear();
            Controls.Clear();

            if (rootNode == null)
                return;

            // Parent links must be set before CalculateTops, which asks each node's parent how
            // much space lies above it.
            SetParents(rootNode, null);
            CalculateTops(rootNode);

            // A structural root gets no row of its own; its children become the top-level rows
            // starting at x = 10, while any other root is a single row with an "Add Condition"
            // link below it.
            var structuralRoot = rootNode as StructuralNode;
            if (structuralRoot == null)
                RenderChildlessParent(rootNode);
            else
                RenderStructuralNode(structuralRoot, 10);

            Refresh();
        }

        private void RenderChildlessParent(SelectorNode currentNode)
        {
            var controls = new List<Control>();
            controls.Add(RenderNode(null, currentNode, 10));
            // The link's Tag is null here, which tells AddConditionButtonClicked to wrap the
            // current root in a new StructuralNode; Top + 26 puts it just under the 26-pixel row.
            controls.Add(RenderAddConditionButton(null, 10, currentNode.Top+26));
            AddLines(controls);
        }

        private void SetParents(SelectorNode node, StructuralNode parent)
        {
            node.Parent = parent;
            var structuralNode = node as StructuralNode;
            if (structuralNode != null)
            {
                foreach (var child in structuralNode.Nodes)
                    SetParents(child, structuralNode);
            }
        }

        #endregion

        private void CalculateTops(SelectorNode node)
        {
            // Centres the 26-pixel row on the block its descendants occupy, then shifts it by the
            // space the parent reserves above it; for example 104 pixels of child space gives
            // 104/2 - 13 = 39 before the parent offset. Parents are positioned before their
            // children.
            node.Top = node.GetSpaceUsedByAllChildren()/2 - 13;
            if (node.Parent != null)
                node.Top += node.Parent.GetSpaceUsedAboveChildNode(node);
            var structuralNode = node as StructuralNode;
            if (structuralNode != null)
            {
                foreach (var child in structuralNode.Nodes)
                    CalculateTops(child);
            }
        }

        private void RenderStructuralNode(StructuralNode parent, int left)
        {
            var controlsToRender = new List<Control>();
            // Assumes Nodes is non-empty and Operators holds one fewer entry than Nodes, with
            // Operators[i] sitting between Nodes[i] and Nodes[i+1].
            for (int x = 0; x < parent.Nodes.Length; x++)
            {
                if (x > 0)
                {
                    var lastNodeTop = parent.Nodes[x - 1].Top;
                    // The operator picker sits midway between the two sibling rows; tops of 10 and
                    // 50 give (50 - 10)/2 + 10 = 30.
                    var half = ((parent.Nodes[x].Top - lastNodeTop)/2) + lastNodeTop;
                    var operatorBinder = RenderOperator(new OperatorBinding(parent, x - 1), parent.Operators[x - 1], left, half);
                    controlsToRender.Add(operatorBinder);
                }
                
                var panel = RenderNode(new NodeBinding(parent,x), parent.Nodes[x], left);
                controlsToRender.Add(panel);
            } 

            // The link is tagged with this structural node, so clicking it appends a child here;
            // it is placed under the last child row.
            var button = RenderAddConditionButton(parent, left, parent.Nodes[parent.Nodes.Length - 1].Top + 26);
            controlsToRender.Add(button);

            AddLines(controlsToRender);
        }

        private void AddLines(IList<Control> parentControls)
        {
            var lastControl = parentControls[parentControls.Count - 1];
            // The last control is always the "Add Condition" link, so the vertical spine ends at
            // its middle.
            var lastControlPoint = lastControl.Top + lastControl.Height / 2;

            var leftmost = parentControls.First().Left;
            // The spine runs 5 pixels left of the group, and every control gets a horizontal tick
            // from the spine to its left edge; a group at x = 10 has its spine at x = 5.
            var conversionPoint = leftmost - 5;

            var firstControl = parentControls.First();
            _lines.Add(new Line(conversionPoint, firstControl.Top + firstControl.Height / 2, conversionPoint, lastControlPoint));
            for (int x = 0; x < parentControls.Count; x++)
            {
                var childControlTarget = parentControls[x].Top + parentControls[x].Height/2;
                _lines.Add(new Line(
                               conversionPoint,
                               childControlTarget,
                               leftmost,
                               childControlTarget
                               ));
            }
        }

        private Panel RenderNode(NodeBinding binding, SelectorNode node, int left)
        {
            var mainPanel = new Panel();
            mainPanel.Left = left;
            mainPanel.Height = 26;
            mainPanel.Top = node.Top;

            // Running x offset inside the row: each control is placed at the cursor, which then
            // moves by its width plus a 10-pixel gap.
            var rightCursor = 0;

            var childNodeWithMaybe = node as StructuralNode;

            var chosenCondition = ConvertNodeTypeToConditionName(node.GetType());
            
            RenderConditionSelector(binding, mainPanel, chosenCondition, ref rightCursor);

            var functionalNode = node as FunctionalNodeWithParameter;
            if (functionalNode != null)
                RenderParameterBox(functionalNode, mainPanel, functionalNode.Parameter, ref rightCursor);

            // Drops the trailing gap: a 200-wide selector and a 120-wide parameter box give a
            // cursor of 340 and a width of 330.
            mainPanel.Width = rightCursor - 10;
            Controls.Add(mainPanel);

            if (childNodeWithMaybe != null)
            {
                var lineY = node.Top + 13;

                // Bridges from the row's right edge to the children's spine: the children start at
                // left + rightCursor, so AddLines puts their spine at left + rightCursor - 5,
                // where this segment ends.
                _lines.Add(new Line(left + rightCursor - 10, lineY, left + rightCursor - 5, lineY));
                RenderStructuralNode(childNodeWithMaybe, left + rightCursor);
            }
            
            return mainPanel;
        }

        /// <summary>
        /// The string passed in becomes the box's initial text, and the node is kept in Tag for the
        /// handler.
        /// </summary>
        private void RenderParameterBox(FunctionalNodeWithParameter node, Panel panel, string chosenCondition, ref int rightCursor)
        {
            var textBox = new TextBox
                              {
                                  Text = chosenCondition,
                                  Top = 2,
                                  Width = 120,
                                  Height = 26,
                                  Visible = true,
                                  Left = rightCursor,
                                  Tag = node
                              };

            // Each keystroke writes straight into the node's Parameter without a rebuild, so the
            // text box keeps focus while typing.
            textBox.TextChanged += delegate(object sender, EventArgs e)
                                       {
                                           var tb = (TextBox) sender;
                                           var n = (FunctionalNodeWithParameter) (tb.Tag);
                                           n.Parameter = tb.Text;
                                       };

            rightCursor += (textBox.Width + 10);
            panel.Controls.Add(textBox);
        }

        private LinkLabel RenderAddConditionButton(StructuralNode node, int left, int top)
        {
            var returnree = new LinkLabel();
            returnree.AutoSize = true;
            returnree.Left = left;
            returnree.Top = top + 4;
            returnree.Text = "Add Condition";
            // A null Tag means no structural parent exists yet; AddConditionButtonClicked then
            // creates one around the root.
            returnree.Tag = node;
            var addConditionButton = returnree;

            addConditionButton.Click += AddConditionButtonClicked;

            Controls.Add(addConditionButton);

            return addConditionButton;
        }

        private void RenderConditionSelector(NodeBinding binding, Panel panel, string chosenCondition, ref int rightCursor)
        {
            var returnree = new ComboBox
                                {
                                    Width = 200,
                                    Height = 26,
                                    Visible = true,
                                    Left = rightCursor,
                                    Tag = binding,
                                    Top = 2
                                };
            var comboBox = returnree;

            // Only rows bound to a parent can be removed; the root row (null binding) gets no
            // removal entry and, below, no "True" entry.
            if (binding != null)
                comboBox.Items.Add("Remove This Condition");

            // Lists the display name of every nested type of Nodes that derives from SelectorNode,
            // sorted by plain string order.
            var availableTypes = (from x in typeof (nCrunch.Client.Model.TestSelectorExpressions.Nodes).GetNestedTypes()
                                  where typeof (SelectorNode).IsAssignableFrom(x)
                                  select ConvertNodeTypeToConditionName(x))
                                  .OrderBy(DoNothingFunctionToWorkAroundReSharperBug);

            foreach (var type in availableTypes)
            {
                if ((binding == null) && (type == "True"))
                    continue;

                comboBox.Items.Add(type);
                if (type == chosenCondition)
                    comboBox.SelectedIndex = comboBox.Items.Count - 1;
            }

            // Subscribed only after the initial selection is set, so filling the list does not
            // trigger a replace-and-rebuild.
            comboBox.SelectedIndexChanged += ConditionSelectorChanged;

            rightCursor += (comboBox.Width + 10);
            panel.Controls.Add(comboBox);
        }

        private ComboBox RenderOperator(OperatorBinding binding, StructuralNode.Operator op, int left, int top)
        {
            var comboBox = new ComboBox
                               {
                                   Width = 60,
                                   Height = 26,
                                   Visible = true,
                                   Left = left,
                                   Top = top + 2,
                                   Tag = binding
                               };

            // The chosen item's index is later cast straight back to the enum, which holds only
            // while the operator values run consecutively from zero in the order GetNames returns
            // them.
            foreach (string operatorName in Enum.GetNames(typeof(StructuralNode.Operator)))
            {
                comboBox.Items.Add(operatorName);
                if (operatorName == op.ToString())
                    comboBox.SelectedIndex = comboBox.Items.Count - 1;
            }

            comboBox.SelectedIndexChanged += OperatorTypeChanged;

            // Operator pickers are added to this panel directly, not to a row panel, since they
            // sit between rows.
            Controls.Add(comboBox);
            return comboBox;
        }

        public void AddConditionButtonClicked(object sender, EventArgs e)
        {
            var attachedToNode = (StructuralNode) ((LinkLabel) sender).Tag;
            List<SelectorNode> newChildArray;
            List<StructuralNode.Operator> newOperatorArray;
            var changedRootNodeBecauseItWasNull = false;

            if (attachedToNode == null)
            {
                // Wrapping case: the current root becomes the first child of a new StructuralNode
                // with no operators yet, and that node becomes the root.
                newChildArray = new List<SelectorNode> {_rootNode};
                newOperatorArray = new List<StructuralNode.Operator>();
                attachedToNode = new StructuralNode();
                _rootNode = attachedToNode;
                changedRootNodeBecauseItWasNull = true;
            }
            else
            {
                newChildArray = new List<SelectorNode>(attachedToNode.Nodes);
                newOperatorArray = new List<StructuralNode.Operator>(attachedToNode.Operators);
            }

            // Every path appends one True child and one And operator, so the operator count stays
            // one less than the child count: {X} with no operators becomes {X, True} with {And}.
            newChildArray.Add(new True());
            attachedToNode.Nodes = newChildArray.ToArray();
            newOperatorArray.Add(StructuralNode.Operator.And);
            attachedToNode.Operators = newOperatorArray.ToArray();

            RebuildKeepingScrollPosition();

            if (changedRootNodeBecauseItWasNull)
                OnRootNodeChanged();
        }

        public void OperatorTypeChanged(object sender, EventArgs e)
        {
            var comboBox = (ComboBox)sender;
            var binding = (OperatorBinding)comboBox.Tag;

            // Updates the existing array slot in place; the layout does not change, so no rebuild
            // is needed.
            binding.Node.Operators[binding.OperatorIndex] = (StructuralNode.Operator)comboBox.SelectedIndex;
        }

        public void ConditionSelectorChanged(object sender, EventArgs e)
        {
            var comboBox = (ComboBox)sender;
            var binding = (NodeBinding)comboBox.Tag;

            // The removal entry is handled before the type lookup, since it names no node type.
            if (comboBox.Text == "Remove This Condition")
            {
                RemoveNode(binding);
                RebuildKeepingScrollPosition();
                return;
            }

            // Needs a public parameterless constructor on the chosen type; the old node and any
            // children it had are discarded.
            var newNode = (SelectorNode)Activator.CreateInstance(ConvertConditionNameToNodeType(comboBox.Text));

            var changedRootNodeBecauseItWasNull = false;
            if (binding == null)
            {
                _rootNode = newNode;
                changedRootNodeBecauseItWasNull = true;
            }
            else
                binding.Node.Nodes[binding.NodeIndex] = newNode;


            if (newNode is StructuralNode)
            {
                var node = (StructuralNode)newNode;
                // A new structural node starts with two True children and one operator holding the
                // enum's default value, keeping the children-to-operators rule.
                node.Nodes = new SelectorNode[] { new True(), new True() };
                node.Operators = new StructuralNode.Operator[1];
            }

            // The event is raised before the rebuild here, so listeners see the new root before
            // the layout is recreated.
            if (changedRootNodeBecauseItWasNull)
                OnRootNodeChanged();

            RebuildKeepingScrollPosition();
        }

        private void RemoveNode(NodeBinding binding)
        {
            // Removing one of only two children would leave a group of one, so the group is
            // replaced by the remaining sibling, either as the new root or through its parent's
            // ReplaceNode.
            if (binding.Node.Nodes.Length == 2)
            {
                var replacement = binding.NodeIndex == 0 ? binding.Node.Nodes[1] : binding.Node.Nodes[0];
                if (((SelectorNode)binding.Node).Parent == null)
                {
                    _rootNode = replacement;
                    OnRootNodeChanged();
                    return;
                }

                ((SelectorNode)binding.Node).Parent.ReplaceNode((SelectorNode)binding.Node, replacement);
            }
            else
            {
                var newChildArray = new List<SelectorNode>(binding.Node.Nodes);
                newChildArray.RemoveAt(binding.NodeIndex);
                binding.Node.Nodes = newChildArray.ToArray();

                // Removes the operator before the child, or the first operator when the first
                // child goes: from A o0 B o1 C, removing B leaves A o1 C and removing A leaves B
                // o1 C.
                var operatorIndex = binding.NodeIndex == 0 ? 0 : binding.NodeIndex - 1;
                var newOperatorArray = new List<StructuralNode.Operator>(binding.Node.Operators);
                newOperatorArray.RemoveAt(operatorIndex);
                binding.Node.Operators = newOperatorArray.ToArray();
            }
        }

        private void OnRootNodeChanged()
        {
            if (RootNodeChanged != null)
                RootNodeChanged(this, new EventArgs());
        }

        private void RebuildKeepingScrollPosition()
        {
            // SetExpression clears and recreates every control, which resets the scroll offsets,
            // so they are saved first and restored afterwards.
            var horizontalPosition = HorizontalScroll.Value;
            var verticalPosition = VerticalScroll.Value;

            SetExpression(_rootNode);

            // Scroll values are assigned twice because a single assignment is not always applied by WinForms.
            HorizontalScroll.Value = horizontalPosition;
            HorizontalScroll.Value = horizontalPosition;
            VerticalScroll.Value = verticalPosition;
            VerticalScroll.Value = verticalPosition;

            Refresh();
        }

        #region conversion of type names to user-friendly text

        public static string ConvertNodeTypeToConditionName(Type nodeType)
        {
            // A NameAttribute on the type gives its display name directly; SingleOrDefault throws
            // if a type carries more than one.
            var appliedNodeName = nodeType.GetCustomAttributes(true).OfType<NameAttribute>().SingleOrDefault();
            if (appliedNodeName != null)
                return appliedNodeName.NodeName;

            var returnree = new StringBuilder(50);

            var rawName = nodeType.Name;
            // Otherwise the type name is split at capitals and lowercased: "TestName" becomes
            // "test name".
            for (int x = 0; x < rawName.Length; x++)
                if (char.IsUpper(rawName[x]))
                {
                    if (x > 0)
                        returnree.Append(' ');

                    returnree.Append(char.ToLower(rawName[x]));
                }
                else
                    returnree.Append(rawName[x]);

            return returnree.ToString();
        }

        public static Type ConvertConditionNameToNodeType(string name)
        {
            string nodeTypeName;
            // Names starting with "Custom Selector" are looked up unchanged, which matches only
            // through a NameAttribute.
            if (name.StartsWith("Custom Selector"))
                nodeTypeName = name;
            else
            {
                var adjustedName = new StringBuilder(name.Length);

                // Reverses the split: the first character and each character after a space are
                // uppercased and spaces dropped, so "test name" becomes "TestName".
                for (int x = 0; x < name.Length; x++)
                    if (x == 0)
                        adjustedName.Append(char.ToUpper(name[x]));
                    else
                        if (name[x] == ' ')
                        {
                            x++;
                            adjustedName.Append(char.ToUpper(name[x]));
                        }
                        else
                            adjustedName.Append(name[x]);

                nodeTypeName = adjustedName.ToString();
            }

            // Matches either the type name or a NameAttribute value; First throws when no nested
            // type of Nodes matches.
            return (from x in typeof (nCrunch.Client.Model.TestSelectorExpressions.Nodes).GetNestedTypes()
                    where x.Name == nodeTypeName || CheckIfTypeHasCustomName(x, nodeTypeName)
                    select x).First();
        }

        private static bool CheckIfTypeHasCustomName(Type type, string name)
        {
            return type.GetCustomAttributes(true).OfType<NameAttribute>().Any(a => a.NodeName == name);
        }

        /// <summary>
        /// Identity key for OrderBy, so the names sort by their own string value.
        /// </summary>
        private static string DoNothingFunctionToWorkAroundReSharperBug(string input)
        {
            return input;
        }

        #endregion

        #region drawing lines

        /// <summary>
        /// Line coordinates come from node positions in the scrolled content, and
        /// AutoScrollPosition holds zero or negative offsets when scrolled, so translating by it
        /// moves the lines with the child controls.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // After setting the translation matrix, call OnPaint to draw all objects in the panel.
            e.Graphics.Transform = new Matrix(1, 0, 0, 1, AutoScrollPosition.X, AutoScrollPosition.Y);

            foreach (var line in _lines)
                line.Draw(e.Graphics);

            base.OnPaint(e);
        }

        #endregion

    }
}
