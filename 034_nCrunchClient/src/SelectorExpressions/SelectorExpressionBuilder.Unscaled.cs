/*
 * Shows a tree of selector nodes as editable controls inside a scrolling panel, and writes every
 * edit straight back into that tree. SetExpression is the single rebuild path: it links each node
 * to its parent, computes vertical positions, and then creates combo boxes, parameter text boxes,
 * operator pickers and Add links, collecting bracket lines that OnPaint draws. Event handlers
 * change the tree and then call RefreshPanelLayout, which reruns SetExpression on the current root
 * and restores the scroll positions. Whenever the root object itself is replaced, RootNodeChanged
 * is raised so owners can read the new RootNode.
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
using nCrunch.Client.SelectorExpressions;
using StructuralNode = nCrunch.Client.Model.TestSelectorExpressions.Nodes.StructuralNode;
using True = nCrunch.Client.Model.TestSelectorExpressions.Nodes.True;

namespace NCrunch.Client.SelectorExpressions
{
    public class SelectorExpressionBuilder : Panel
    {
        /// <summary>
        /// Bracket and connector segments in unscrolled panel coordinates; every SetExpression
        /// rebuilds them and OnPaint draws them.
        /// </summary>
        private readonly IList<Line> _lines = new List<Line>();

        private SelectorNode _rootNode;
        private EventHandler _onChanged;

        public SelectorExpressionBuilder()
        {          
        }

        /// <summary>
        /// Scrolling stays on whatever callers assign, because the setter discards its value.
        /// </summary>
        public override bool AutoScroll
        {
            get
            {
                return true;
            }
            set
            {
            }
        }

        /// <summary>
        /// Raised only when the root object is swapped (wrapped in a new structural node, replaced,
        /// or collapsed at the root), not for edits deeper in the tree.
        /// </summary>
        public event EventHandler RootNodeChanged
        {
            add { _onChanged += value; }
            remove { _onChanged -= value; }
        }

        public SelectorNode RootNode
        {
            get { return _rootNode; }
        }

        /// <summary>
        /// A null root empties the panel and leaves no Add link, so nothing can be added until a
        /// root is set.
        /// </summary>
        public void SetExpression(SelectorNode rootNode)
        {
            _rootNode = rootNode;

            _lines.Clear();

            Controls.Clear();

            if (rootNode == null)
                return;

            // Parent links must be set first, because the position pass reads each node's Parent
            // and CollapseNode later relies on the same links.
            GenerateStructuralNodeControls(rootNode, (StructuralNode)null);

            // Tops are computed before any control is created, because every control takes its Top
            // from node.Top.
            UpdateAutomaticTopPositions(rootNode);

            // A structural root has no selector of its own: only its children are shown, starting
            // at x = 10. A plain root gets one unbound selector and an Add link that wraps it.
            var structuralNode = rootNode as StructuralNode;
            if (structuralNode == null)
                GenerateStructuralNodeControls(rootNode);
            else
                GenerateStructuralNodeControls(structuralNode, 10);

            Refresh();
        }

        /// <summary>
        /// Lays out a lone non-structural root: its selector at x = 10 and an Add link one 26-pixel
        /// row below, tagged null so the click handler wraps the root.
        /// </summary>
        private void GenerateStructuralNodeControls(SelectorNode node)
        {
            var lineControls = new List<Control>();
            lineControls.Add(GenerateNodeControl(null, node, 10));
            lineControls.Add(GenerateAddConditionButton(null, 10, node.Top + 26));
            DrawLines(lineControls);
        }

        /// <summary>
        /// Walks the tree depth first and points each node at its enclosing structural node; the
        /// root gets null.
        /// </summary>
        private void GenerateStructuralNodeControls(SelectorNode node, StructuralNode parent)
        {
            node.Parent = parent;
            if (node as StructuralNode != null)
            {
                var structural = node as StructuralNode;
                if (structural != null)
                {
                    foreach (var child in structural.Nodes)
                    {
                        GenerateStructuralNodeControls(child, structural);
                    }
                }
            }
        }

        private void UpdateAutomaticTopPositions(SelectorNode node)
        {
            // Centres the 26-pixel row within the space its children need, since 13 is half a row.
            // For example, children spanning 104 pixels give 104 / 2 - 13 = 39, before the offset
            // the parent reserves above this child is added.
            node.Top = node.GetSpaceUsedByAllChildren() / 2 - 13;
            if (node.Parent != null)
                node.Top += node.Parent.GetSpaceUsedAboveChildNode(node);

            var structural = node as StructuralNode;
            if (structural != null)
                foreach (var child in structural.Nodes)
                    UpdateAutomaticTopPositions(child);
        }

        /// <summary>
        /// Nodes must not be empty here, because the Add link is placed one row under the last
        /// child.
        /// </summary>
        private void GenerateStructuralNodeControls(StructuralNode node, int left)
        {
            var lineControls = new List<Control>();

            for (var i = 0; i < node.Nodes.Length; i++)
            {
                if (i > 0)
                {
                    var lastTop = node.Nodes[i - 1].Top;
                    // Each operator sits halfway between the tops of the two children it joins, so
                    // tops of 0 and 52 give 26. Operator i - 1 joins child i - 1 and child i.
                    var operatorTop = (node.Nodes[i].Top - lastTop) / 2 + lastTop;

                    var operatorControl = GenerateOperatorControl(new OperatorBinding(node, i - 1), node.Operators[i - 1], left, operatorTop);
                    lineControls.Add(operatorControl);
                }

                var nodeControl = GenerateNodeControl(new NodeBinding(node, i), node.Nodes[i], left);
                lineControls.Add(nodeControl);
            }

            var addButtonControl = GenerateAddConditionButton(node, left, node.Nodes[node.Nodes.Length - 1].Top + 26);
            lineControls.Add(addButtonControl);

            DrawLines(lineControls);
        }

        /// <summary>
        /// The first entry is the first child's control and the last is the Add link. A vertical
        /// bar runs 5 pixels left of the first control, from its middle down to the Add link's
        /// middle, with a tick from the bar to each control's left edge; with left = 10 the bar
        /// sits at x = 5.
        /// </summary>
        private void DrawLines(IList<Control> lineControls)
        {
            var thisConditionLedge = lineControls.Last();
            var thisConditionLine = thisConditionLedge.Top + thisConditionLedge.Height / 2;

            var thisConditionRight = lineControls.First().Left;

            var ledge = thisConditionRight - 5;

            var firstChild = lineControls.First();
            _lines.Add(new Line(ledge, firstChild.Top + firstChild.Height / 2, ledge, thisConditionLine));

            for (var i = 0; i < lineControls.Count; i++)
            {
                var exitLine = lineControls[i].Top + lineControls[i].Height / 2;
                _lines.Add(new Line(ledge, exitLine, thisConditionRight, exitLine));
            }
        }

        private Panel GenerateNodeControl(NodeBinding binding, SelectorNode node, int left)
        {
            var panel = new Panel();
            panel.Left = left;
            panel.Height = 26;
            panel.Top = node.Top;

            // width grows by each inner control's width plus a 10-pixel gap: 210 for the selector
            // alone, 340 with a parameter box.
            var width = 0;

            var structuralSubNode = node as StructuralNode;

            GenerateNodeConditionSelector(binding, panel, ConvertNodeTypeToConditionName(node.GetType()), ref width);

            var parameterFunction = node as FunctionalNodeWithParameter;
            if (parameterFunction != null)
            {
                GenerateFunctionNodeParameter(parameterFunction, panel, parameterFunction.Parameter, ref width);
            }

            var intFunction = node as FunctionalNodeWithIntParameter;
            if (intFunction != null)
            {
                GenerateFunctionNodeParameter(intFunction, panel, intFunction.Parameter.ToString(), ref width);
            }

            // Dropping the trailing gap makes the panel 200 or 330 pixels wide.
            panel.Width = width - 10;
            Controls.Add(panel);

            // A nested structural node gets a 5-pixel connector from the panel's right edge, and
            // its children start 10 pixels past that edge, so their bar at left - 5 meets the
            // connector. With left = 10 and no parameter, the connector runs from 210 to 215 and
            // the children start at 220.
            if (structuralSubNode != null)
            {
                var middle = node.Top + 13;
                _lines.Add(new Line(left + width - 10, middle, left + width - 5, middle));
                GenerateStructuralNodeControls(structuralSubNode, left + width);
            }

            return panel;
        }

        private void GenerateFunctionNodeParameter(FunctionalNode structural, Panel panel, string parameterValue, ref int x)
        {
            var label = new TextBox
            {
                Text = parameterValue,
                Top = 2,
                Width = 120,
                Height = 26,
                Visible = true,
                Left = x,
                Tag = structural
            };

            // The node is updated on every keystroke; the Tag carries the node to write to.
            label.TextChanged += UpdateNodeParameterText;
            
            x = x + label.Width + 10;
            panel.Controls.Add(label);
        }

        private void UpdateNodeParameterText(object sender, EventArgs e)
        {
            var textbox = (TextBox)sender;
            if (textbox.Tag is FunctionalNodeWithParameter)
                ((FunctionalNodeWithParameter)textbox.Tag).Parameter = textbox.Text;

            if (textbox.Tag is FunctionalNodeWithIntParameter)
            {
                int intParameter;
                // Text that is not an int, including empty text, becomes 0. Setting Text raises
                // TextChanged again, and that second call parses "0" and stores it.
                if (!int.TryParse(textbox.Text, out intParameter))
                {
                    intParameter = 0;
                    textbox.Text = intParameter.ToString();
                }
                ((FunctionalNodeWithIntParameter)textbox.Tag).Parameter = intParameter;
            }
        }

        /// <summary>
        /// A null node tags the link for a non-structural root; otherwise clicking the link appends
        /// a child to node.
        /// </summary>
        private LinkLabel GenerateAddConditionButton(StructuralNode node, int left, int top)
        {
            var label = new LinkLabel
            {
                AutoSize = true,
                Left = left,
                Top = top + 4,
                Text = "Add",
                Tag = node
            };
            label.Click += AddConditionButtonClicked;
            Controls.Add(label);

            return label;
        }

        private void GenerateNodeConditionSelector(NodeBinding nodeBinding, Panel panel, string selectedName, ref int x)
        {
            var comboBox = new ComboBox
            {
                Width = 200,
                Height = 26,
                Visible = true,
                Left = x,
                Tag = nodeBinding,
                Top = 2
            };

            // Only bound children can be deleted, so the root selector has no "delete" entry.
            if (nodeBinding != null)
                comboBox.Items.Add("delete");

            // Offers every nested type of Nodes, named as ConvertNodeTypeToConditionName shows
            // them and sorted by that name.
            var availableNodeTypes =
                typeof(Nodes).GetNestedTypes().Select(ConvertNodeTypeToConditionName).OrderBy(n => n);

            foreach (var name in availableNodeTypes)
            {
                // The unbound root selector leaves out "or/and", so the Add link is the only way
                // to build a structure at the root.
                if (nodeBinding == null && name == "or/and")
                    continue;

                comboBox.Items.Add(name);
                if (name == selectedName)
                    comboBox.SelectedIndex = comboBox.Items.Count - 1;
            }

            // Subscribed after the initial selection, so filling the list does not trigger a
            // replacement.
            comboBox.SelectedIndexChanged += ConditionSelectorChanged;
            
            x = x + comboBox.Width + 10;
            panel.Controls.Add(comboBox);
        }

        private ComboBox GenerateOperatorControl(OperatorBinding operatorBinding, StructuralNode.Operator providedOperator, int left, int top)
        {
            var comboBox = new ComboBox
            {
                Width = 60,
                Height = 26,
                Visible = true,
                Left = left,
                Top = top + 2,
                Tag = operatorBinding
            };

            // The handler casts SelectedIndex back to the enum, which matches only while the
            // enum's values run 0, 1, 2 and so on, in the order Enum.GetNames lists them.
            foreach (var op in Enum.GetNames(typeof(StructuralNode.Operator)))
            {
                comboBox.Items.Add(op);

                if (op == providedOperator.ToString())
                    comboBox.SelectedIndex = comboBox.Items.Count - 1;
            }

            comboBox.SelectedIndexChanged += OperatorTypeChanged;
            
            Controls.Add(comboBox);

            return comboBox;
        }

        /// <summary>
        /// A null Tag means the root is a plain condition: it becomes the first child of a new
        /// structural root, next to a True and joined by AND, and RootNodeChanged fires after the
        /// rebuild. Otherwise a True child and an AND operator are appended, keeping one fewer
        /// operator than children.
        /// </summary>
        public void AddConditionButtonClicked(object sender, EventArgs e)
        {
            var node = (StructuralNode) ((LinkLabel) sender).Tag;
            List<SelectorNode> nodes;
            List<StructuralNode.Operator> operators;

            var rootFlagChanged = false;

            if (node == null)
            {
                nodes = new List<SelectorNode> { RootNode };
                operators = new List<StructuralNode.Operator>();
                node = new StructuralNode();
                _rootNode = node;
                rootFlagChanged = true;
            }
            else
            {
                nodes = new List<SelectorNode>(node.Nodes);
                operators = new List<StructuralNode.Operator>(node.Operators);
            }

            nodes.Add(new True());
            node.Nodes = nodes.ToArray();
            operators.Add(StructuralNode.Operator.AND);
            node.Operators = operators.ToArray();

            RefreshPanelLayout();

            if (rootFlagChanged)
                OnRootNodeChanged();
        }

        public void OperatorTypeChanged(object sender, EventArgs e)
        {
            var comboBox = (ComboBox) sender;
            var op = (OperatorBinding) comboBox.Tag;
            // Writes into the existing operator array in place, so no rebuild is needed.
            op.Node.Operators[op.OperatorIndex] = (StructuralNode.Operator) comboBox.SelectedIndex;
        }

        public void ConditionSelectorChanged(object sender, EventArgs e)
        {
            var comboBox = (ComboBox) sender;
            var nodeBinding = (NodeBinding) comboBox.Tag;

            // Deleting collapses the node within its parent and then rebuilds; no new node is
            // created.
            if (comboBox.Text == "delete")
            {
                CollapseNode(nodeBinding);
                RefreshPanelLayout();
                return;
            }

            // The chosen type is built with its parameterless constructor, so the old node, its
            // parameter and any subtree are dropped.
            var node = (SelectorNode) Activator.CreateInstance(ConvertConditionNameToNodeType(comboBox.Text));
            var rootFlagChanged = false;

            if (nodeBinding == null)
            {
                _rootNode = node;
                rootFlagChanged = true;
            }
            else
                nodeBinding.Node.Nodes[nodeBinding.NodeIndex] = node;

            var structuralNode = node as StructuralNode;
            if (structuralNode != null)
            {
                // A new structural node starts with two True children joined by the operator whose
                // value is 0.
                structuralNode.Nodes = new SelectorNode[] {new True(), new True()};
                structuralNode.Operators = new StructuralNode.Operator[1];
            }

            // Unlike the Add handler, this one tells listeners before the panel is rebuilt.
            if (rootFlagChanged)
                OnRootNodeChanged();

            RefreshPanelLayout();
        }

        private void CollapseNode(NodeBinding nodeBinding)
        {
            // With two children, deleting one leaves a single survivor, so the whole structural
            // node is replaced by that sibling, either at the root or in its parent.
            if (nodeBinding.Node.Nodes.Length == 2)
            {
                var savedNode = nodeBinding.NodeIndex == 0
                    ? nodeBinding.Node.Nodes[1]
                    : nodeBinding.Node.Nodes[0];

                if (nodeBinding.Node.Parent == null)
                {
                    _rootNode = savedNode;
                    OnRootNodeChanged();
                }
                else
                {
                    nodeBinding.Node.Parent.ReplaceNode(nodeBinding.Node, savedNode);
                }
                return;
            }

            var nodes = new List<SelectorNode>(nodeBinding.Node.Nodes);
            nodes.RemoveAt(nodeBinding.NodeIndex);
            nodeBinding.Node.Nodes = nodes.ToArray();

            // Removes the operator before the deleted child, or the first operator when child 0
            // goes. For [A, B, C] with [o0, o1], deleting B leaves [A, C] with [o1], and deleting
            // A leaves [B, C] with [o1].
            var operatorIndex = nodeBinding.NodeIndex == 0
                                    ? 0
                                    : nodeBinding.NodeIndex - 1;
            var operators = new List<StructuralNode.Operator>(nodeBinding.Node.Operators);
            operators.RemoveAt(operatorIndex);
            nodeBinding.Node.Operators = operators.ToArray();
        }

        private void OnRootNodeChanged()
        {
            if (_onChanged != null)
                _onChanged(this, new EventArgs());
        }

        private void RefreshPanelLayout()
        {
            // SetExpression clears all controls, which resets scrolling, so both positions are
            // saved first and put back afterwards.
            var scrollPositionH = HorizontalScroll.Value;
            var scrollPositionV = VerticalScroll.Value;

            SetExpression(_rootNode);

            HorizontalScroll.Value = scrollPositionH;
            HorizontalScroll.Value = scrollPositionH;
            VerticalScroll.Value = scrollPositionV;
            VerticalScroll.Value = scrollPositionV;

            Refresh();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Child controls move with AutoScrollPosition, which is negative once the panel is
            // scrolled, and translating by it keeps the stored lines aligned with them. At a
            // scroll of 40, a line at y = 100 is drawn at y = 60.
            var autoScrollOffset = AutoScrollPosition;
            var transform = new Matrix(1, 0, 0, 1, autoScrollOffset.X, autoScrollOffset.Y);

            e.Graphics.Transform = transform;

            foreach (var line in _lines)
                line.Draw(e.Graphics);

            base.OnPaint(e);
        }

        public static string ConvertNodeTypeToConditionName(Type nodeType)
        {
            // A NodeName attribute wins. Otherwise each capital starts a new lower-case word, so
            // "HasCategory" becomes "has category". More than one such attribute makes
            // SingleOrDefault throw.
            var nodeNameAttribute = nodeType.GetCustomAttributes(true).OfType<NodeNameAttribute>().SingleOrDefault();
            if (nodeNameAttribute != null)
                return nodeNameAttribute.NodeName;

            var sb = new StringBuilder(50);
            var typeName = nodeType.Name;

            for (var i = 0; i < typeName.Length; i++)
            {
                if (Char.IsUpper(typeName[i]))
                {
                    if (i > 0)
                        sb.Append(' ');
                    sb.Append(Char.ToLower(typeName[i]));
                }
                else
                    sb.Append(typeName[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Names starting with "or" pass through unchanged; others become Pascal case, e.g. "has
        /// category" gives "HasCategory". A type whose NodeName attribute or type name matches is
        /// found, and First throws when none does.
        /// </summary>
        public static Type ConvertConditionNameToNodeType(String name)
        {
            // Attribute names match only if they start with "or" or already take the Pascal form
            // built below, where a space is skipped and the character after it is upper-cased.
            string matchableName;
            if (name.StartsWith("or"))
                matchableName = name;
                else
                {
                    var sb = new StringBuilder(name.Length);
                    for (var i = 0; i < name.Length; i++)
                    {
                        if (i == 0)
                            sb.Append(Char.ToUpper(name[i]));
                        else if (name[i] == ' ')
                        {
                            i++;
                            sb.Append(Char.ToUpper(name[i]));
                        }
                        else
                        {
                            sb.Append(name[i]);
                        }
                    }
                    matchableName = sb.ToString();
                }
            
            return
                typeof(Nodes).GetNestedTypes().First(
                    t => t.GetCustomAttributes(true).OfType<NodeNameAttribute>().Any(a => a.NodeName == matchableName)
                         || t.Name == matchableName);
        }
    }
}
