/*
 * Provides a scrolling WinForms panel that draws a selector expression tree as nested rows of
 * editable controls and edits the tree in place. SetExpression discards all child controls and
 * connector lines, assigns parents, computes each node's Top recursively, then builds a panel per
 * node with a condition combo box and an optional parameter text box. Structural nodes also get
 * operator combo boxes between their children and an Add Condition link. Every edit handler
 * changes the node tree directly and then rebuilds the whole layout through refresh, which keeps
 * the scroll position. Lines are stored in content coordinates and painted shifted by the scroll
 * offset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using nCrunch.Client.Model.TestSelectorExpressions;
using static nCrunch.Client.Model.TestSelectorExpressions.Nodes;

namespace nCrunch.Client.SelectorExpressions
{
    public class SelectorExpressionBuilder : Panel
    {
        /// <summary>
        /// The top of the tree; it can be replaced by edits, in which case RootNodeChanged is
        /// raised.
        /// </summary>
        private SelectorNode _rootNode;
        /// <summary>
        /// Connector lines collected while controls are laid out, then drawn in OnPaint; cleared on
        /// every rebuild.
        /// </summary>
        private readonly IList<Line> _lines = new List<Line>();
        private const string _remove = "<remove>";
        /// <summary>
        /// DPI scale relative to 96 DPI. At 144 DPI it is 1.5, which gives an indent of 15, a node
        /// height of 39 and a half height of 19 (integer division).
        /// </summary>
        private double _scalingFactor;
        private int _indent;
        
        public SelectorExpressionBuilder()
        {
            using(var graphics = this.CreateGraphics())
                _scalingFactor = graphics.DpiX/96.0;
            _indent = (int) (_scalingFactor*10.0);

            // These are static members on SelectorNode, so the DPI of the most recently
            // constructed builder applies to every node.
            SelectorNode.VisibleNodeHeight = (int) (_scalingFactor*26.0);
            SelectorNode.HalfVisibleNodeHeight = SelectorNode.VisibleNodeHeight/2;
        }

        /// <summary>
        /// Scrolling is forced on: the getter always returns true and assignments are ignored.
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

        public event EventHandler RootNodeChanged;

        public SelectorNode RootNode
        {
            get
            {
                return _rootNode;
            }
        }

        /// <summary>
        /// Rebuilds the whole view from rootNode, and every edit goes through here. A null root
        /// leaves the panel empty.
        /// </summary>
        public void SetExpression(SelectorNode rootNode)
        {
            _rootNode = rootNode;
            _lines.Clear();
            var oldControls = Controls.Cast<Control>().ToArray();
            Controls.Clear();
            // Disposal is deferred when possible, because the rebuild can run inside an event
            // handler of one of the controls being removed.
            if (IsHandleCreated)
                BeginInvoke((Action)(() => { foreach (var oldControl in oldControls) oldControl.Dispose(); }));
            else
                foreach (var oldControl in oldControls)
                    oldControl.Dispose();

            if (rootNode == null)
                return;

            // Parents must be assigned before positions are calculated, because
            // calculateNodeTopPositions reads node.Parent.
            rootNode.SetParentNodes(null);
            calculateNodeTopPositions(rootNode);

            var structuralRootNode = rootNode as StructuralNode;

            // A root that is not structural has no children to lay out, so it gets a row of its
            // own plus an Add Condition link that wraps it into a new structural node.
            if (structuralRootNode == null)
                addSingleRootNode(rootNode);
            else
                addNodes(structuralRootNode, _indent);
            
            Refresh();
        }

        /// <summary>
        /// The link is given a null StructuralNode, which AddConditionButtonClicked reads as the
        /// request to wrap the single root.
        /// </summary>
        private void addSingleRootNode(SelectorNode rootNode)
        {
            var controlsInPanel = new List<Control>();
            controlsInPanel.Add(addNode(null, rootNode, _indent));
            controlsInPanel.Add(createAddConditionLinkLabel(null, _indent, rootNode.Top + SelectorNode.VisibleNodeHeight));
            createVerticalLineStructure(controlsInPanel);
        }

        /// <summary>
        /// Works top-down, so a parent's Top is set before its children's. Each node is centred
        /// within the space its children use, less half a row, and then shifted by the space its
        /// parent reserves above it.
        /// </summary>
        private void calculateNodeTopPositions(SelectorNode node)
        {
            node.Top = node.GetSpaceUsedByAllChildren(_scalingFactor) / 2 - SelectorNode.HalfVisibleNodeHeight;

            if (node.Parent != null)
                node.Top += node.Parent.GetSpaceUsedAboveChildNode(node, _scalingFactor);

            var structuralNode = node as StructuralNode;

            if (structuralNode != null)
            {
                foreach (var childNode in structuralNode.Nodes)
                    calculateNodeTopPositions(childNode);
            }
        }

        /// <summary>
        /// Lays out the children of a structural node in one column at the given indent. The
        /// operator between children n-1 and n sits at the index of the earlier child, so Operators
        /// must have one fewer entry than Nodes.
        /// </summary>
        private void addNodes(StructuralNode node, int indent)
        {
            var controlsInPanel = new List<Control>();

            for (var n = 0; n < node.Nodes.Length; n++)
            {
                if (n > 0)
                {
                    var topNodeTop = node.Nodes[n - 1].Top;
                    // The operator selector is placed halfway between two neighbouring nodes: tops
                    // of 0 and 40 put it at 20.
                    var nextTop = ((node.Nodes[n].Top - topNodeTop)/2) + topNodeTop;
                    var operatorSelector = createOperatorSelector(new OperatorBinding(node, n - 1), node.Operators[n - 1], indent, nextTop);
                    controlsInPanel.Add(operatorSelector);
                }

                var childNodeControl = addNode(new NodeBinding(node, n), node.Nodes[n], indent);
                controlsInPanel.Add(childNodeControl);
            }

            // Reads the last child, so the structural node must have at least one child.
            var addConditionLinkLabel = createAddConditionLinkLabel(node, indent, node.Nodes[node.Nodes.Length - 1].Top + SelectorNode.VisibleNodeHeight);
            controlsInPanel.Add(addConditionLinkLabel);

            createVerticalLineStructure(controlsInPanel);
        }

        private void createVerticalLineStructure(IList<Control> controls)
        {
            var lastControl = controls[controls.Count - 1];
            var bottommostPoint = lastControl.Top + lastControl.Height/2;
            var leftOfControl = controls.First().Left;

            var lineLeft = leftOfControl - (int) (5*_scalingFactor);
            _lines.Add(new Line(lineLeft, controls.First().Top + controls.First().Height/2, lineLeft, bottommostPoint));

            for (var n = 0; n < controls.Count; n++)
            {
                var lineTop = controls[n].Top + controls[n].Height/2;
                _lines.Add(new Line(lineLeft, lineTop, leftOfControl, lineTop));
            }
        }

        /// <summary>
        /// Builds one row: the controls are placed left to right, and the noding counter advances
        /// by each control's width plus one indent.
        /// </summary>
        private Panel addNode(NodeBinding binding, SelectorNode node, int indent)
        {
            var nodePanel = new Panel
            {
                Left = indent, 
                Height = SelectorNode.VisibleNodeHeight, 
                Top = node.Top
            };

            var noding = 0;

            var transactionNode = node as StructuralNode;
            createConditionSelector(binding, nodePanel, ConvertNodeTypeToConditionName(node.GetType()), ref noding);

            var functionalNode = node as FunctionalNodeWithParameter;
            if (functionalNode != null)
                createParameterText(functionalNode, nodePanel, functionalNode.Parameter, ref noding);

            var numericNode = node as FunctionalNodeWithIntParameter;
            if (numericNode != null)
                createParameterText(numericNode, nodePanel, numericNode.Parameter.ToString(), ref noding);


            // The trailing indent is removed. At scale 1, a combo box (200) and a parameter box
            // (200) make noding 420 and the width 410.
            nodePanel.Width = noding - _indent;

            Controls.Add(nodePanel);


            // A structural child draws a connector from the right edge of its row to 5 pixels
            // short of its children's column. That is where the children's vertical bracket line
            // falls, so the two lines meet. The children are then laid out recursively, one column
            // further right.
            if (transactionNode != null)
            {
                var operationTop = node.Top + SelectorNode.HalfVisibleNodeHeight;
                _lines.Add(new Line(indent + noding - _indent, operationTop, indent + noding - (int)(5 * _scalingFactor), operationTop));
                addNodes(transactionNode, indent + noding);
            }

            return nodePanel;
        }

        /// <summary>
        /// The node is stored in Tag so that ParameterTextChanged can write the edited text back to
        /// it.
        /// </summary>
        private void createParameterText(FunctionalNode node, Panel panel, string defaultValue, ref int left)
        {
            var text = new TextBox
            {
                Text = defaultValue,
                Top = 2,
                Width = (int)(200.0*_scalingFactor),
                Height = SelectorNode.VisibleNodeHeight,
                Visible = true,
                Left = left,
                Tag = node
            };

            text.TextChanged += ParameterTextChanged;
            left = left + (text.Width + _indent);
            panel.Controls.Add(text);
        }

        /// <summary>
        /// Writes the text straight into the node without a rebuild, so typing keeps focus in the
        /// box.
        /// </summary>
        private void ParameterTextChanged(object sender, EventArgs e)
        {
            var textBox = (TextBox)sender;

            var node = textBox.Tag as FunctionalNodeWithParameter;
            if(node != null)
                node.Parameter = textBox.Text;
            
            if (textBox.Tag is FunctionalNodeWithIntParameter)
            {
                int parameter;
                // Text that does not parse as an int is replaced with "0". This raises TextChanged
                // again, which then parses and stores 0.
                if (!int.TryParse(textBox.Text, out parameter))
                {
                    parameter = 0;
                    textBox.Text = parameter.ToString();
                }
                ((FunctionalNodeWithIntParameter)textBox.Tag).Parameter = parameter;
            }
        }

        private LinkLabel createAddConditionLinkLabel(StructuralNode node, int left, int top)
        {
            // A null Tag means the row holds a single non-structural root rather than the children
            // of a structural node.
            var transactionLinkLabel = new LinkLabel
            {
                AutoSize = true,
                Left = left,
                Top = top + (int)(4.0*_scalingFactor),
                Text = "Add Condition",
                Tag = node
            };
            transactionLinkLabel.Click += AddConditionButtonClicked;
            Controls.Add(transactionLinkLabel);

            return transactionLinkLabel;
        }

        /// <summary>
        /// Tag holds the parent and the child index, so the change handler can replace the child in
        /// place. A null binding marks the root row.
        /// </summary>
        private void createConditionSelector(NodeBinding binding, Panel panel, string defaultValue, ref int left)
        {
            var comboBox = new ComboBox
            {
                Width = (int)(200.0*_scalingFactor),
                Height = SelectorNode.VisibleNodeHeight,
                Visible = true,
                Left = left,
                Tag = binding,
                Top = 2
            };

            // Only nodes with a parent can be removed, and only they may become a nested
            // condition, so the root row omits both entries.
            if (binding != null)
                comboBox.Items.Add(_remove);

            // The choices are all nested types of Nodes, sorted by display name. The entry
            // matching the node's current name is preselected.
            foreach (var nodeName in typeof(Nodes).GetNestedTypes().Select(ConvertNodeTypeToConditionName).OrderBy(n => n))
            {
                if(binding == null && nodeName == "<nested condition>")
                    continue;

                comboBox.Items.Add(nodeName);

                if (nodeName == defaultValue)
                    comboBox.SelectedIndex = comboBox.Items.Count - 1;
            }

            comboBox.SelectedIndexChanged += ConditionSelectorChanged;
            left = left + (comboBox.Width + _indent);
            panel.Controls.Add(comboBox);
        }

        private ComboBox createOperatorSelector(OperatorBinding binding, StructuralNode.Operator defaultValue, int left, int top)
        {
            var comboBox = new ComboBox
            {
                Width = (int)(60.0*_scalingFactor),
                Height = SelectorNode.VisibleNodeHeight,
                Visible = true,
                Left = left,
                Top = top + 2,
                Tag = binding
            };

            // The enum names are listed in declaration order, which OperatorTypeChanged relies on
            // when it casts SelectedIndex back to the enum.
            foreach (var nodeName in Enum.GetNames(typeof(StructuralNode.Operator)))
            {
                comboBox.Items.Add(nodeName);

                if (nodeName == defaultValue.ToString())
                    comboBox.SelectedIndex = comboBox.Items.Count - 1;
            }

            comboBox.SelectedIndexChanged += OperatorTypeChanged;
            Controls.Add(comboBox);
            return comboBox;
        }

        /// <summary>
        /// Appends a True condition joined by AND. A structural node with nodes [A, B] and
        /// operators [o] becomes [A, B, True] and [o, AND]. When the Tag is null, a single root A
        /// is wrapped into a new structural node [A, True] with [AND].
        /// </summary>
        public void AddConditionButtonClicked(object sender, EventArgs e)
        {
            var linkLabel = (LinkLabel) sender;
            var parentTransaction = (StructuralNode) linkLabel.Tag;

            var nodes = new List<SelectorNode>();
            var operators = new List<StructuralNode.Operator>();

            var isTriggeredOnRootNodeEvent = false;

            if (parentTransaction == null)
            {
                nodes.Add(_rootNode);
                parentTransaction = new StructuralNode();
                _rootNode = parentTransaction;
                isTriggeredOnRootNodeEvent = true;
            }
            else
            {
                nodes.AddRange(parentTransaction.Nodes);
                operators.AddRange(parentTransaction.Operators);
            }

            nodes.Add(new True());
            parentTransaction.Nodes = nodes.ToArray();
            operators.Add(StructuralNode.Operator.AND);
            parentTransaction.Operators = operators.ToArray();

            refresh();

            // For a new root, the event is raised after the rebuild, so handlers see the updated
            // view.
            if(isTriggeredOnRootNodeEvent)
                triggerRootNodeChangedEvent();
        }

        /// <summary>
        /// Changing an operator does not change the layout, so the array entry is updated without a
        /// rebuild.
        /// </summary>
        public void OperatorTypeChanged(object sender, EventArgs e)
        {
            var comboBox = (ComboBox) sender;
            var binding = (OperatorBinding) comboBox.Tag;

            binding.Node.Operators[binding.OperatorIndex] = (StructuralNode.Operator) comboBox.SelectedIndex;
        }

        /// <summary>
        /// Reacts to a new condition choice by removing the node or replacing it with a freshly
        /// created node of the chosen type, and then rebuilding.
        /// </summary>
        public void ConditionSelectorChanged(object sender, EventArgs e)
        {
            var comboBox = (ComboBox)sender;
            var binding = (NodeBinding)comboBox.Tag;

            if (comboBox.Text == _remove)
            {
                removeNode(binding);
                refresh();
                return;
            }

            // Ignores text that is not one of the listed entries.
            if(comboBox.Items.Contains(comboBox.Text) == false)
                return;

            var node = (SelectorNode) Activator.CreateInstance(ConvertConditionNameToNodeType(comboBox.Text));
            var rootNodeChanged = false;

            if (binding == null)
            {
                _rootNode = node;
                rootNodeChanged = true;
            }
            else 
                binding.Node.Nodes[binding.NodeIndex] = node;

            // A new structural node starts with two True children and one operator holding the
            // enum's zero value, which keeps one fewer operator than nodes.
            if (node is StructuralNode)
            {
                var structuralNode = (StructuralNode) node;
                structuralNode.Nodes = new SelectorNode[] { new True(), new True() };
                structuralNode.Operators = new StructuralNode.Operator[1];
            }

            if(rootNodeChanged)
                triggerRootNodeChangedEvent();

            refresh();
        }

        /// <summary>
        /// With two children, removing one collapses the structural node into the survivor, which
        /// takes its place in the parent or becomes the root. Otherwise the child is removed along
        /// with the operator before it, or the first operator when the first child is removed.
        /// </summary>
        private void removeNode(NodeBinding binding)
        {
            if (binding.Node.Nodes.Length == 2)
            {
                var remainingNode = binding.NodeIndex == 0 ? binding.Node.Nodes[1] : binding.Node.Nodes[0];

                if (binding.Node.Parent == null)
                {
                    _rootNode = remainingNode;
                    triggerRootNodeChangedEvent();
                }
                else
                    binding.Node.Parent.ReplaceNode(binding.Node, remainingNode);
                return;
            }

            var newNodes = new List<SelectorNode>(binding.Node.Nodes);
            newNodes.RemoveAt(binding.NodeIndex);
            binding.Node.Nodes = newNodes.ToArray();
                

            // For nodes [A, B, C] with operators [o1, o2], removing A gives [B, C] with [o2], and
            // removing C gives [A, B] with [o1].
            var operatorIndex = binding.NodeIndex == 0 ? 0 : binding.NodeIndex - 1;
            var newOperators = new List<StructuralNode.Operator>(binding.Node.Operators);
            newOperators.RemoveAt(operatorIndex);
            binding.Node.Operators = newOperators.ToArray();
        }

        private void triggerRootNodeChangedEvent()
        {
            if(RootNodeChanged != null)
                RootNodeChanged(this, new EventArgs());
        }

        /// <summary>
        /// SetExpression recreates every child control, so the scroll offsets are saved first and
        /// restored after the rebuild.
        /// </summary>
        private void refresh()
        {
            var scrollHorizontalValue = HorizontalScroll.Value;
            var scrollVerticalValue = VerticalScroll.Value;
            SetExpression(_rootNode);
            HorizontalScroll.Value = scrollHorizontalValue;
            HorizontalScroll.Value = scrollHorizontalValue;
            VerticalScroll.Value = scrollVerticalValue;
            VerticalScroll.Value = scrollVerticalValue;
            Refresh();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // AutoScrollPosition is negative once the panel is scrolled, so this translation moves
            // the stored content-coordinate lines along with the child controls.
            var scrollMatrix = new Matrix(1, 0, 0, 1, AutoScrollPosition.X, AutoScrollPosition.Y);

            e.Graphics.Transform = scrollMatrix;

            foreach (var line in _lines)
                line.Draw(e.Graphics);

            base.OnPaint(e);
        }

        /// <summary>
        /// A NodeNameAttribute on the type takes priority. Otherwise the PascalCase type name is
        /// split at each capital letter and lowercased, so a type named InCategory becomes "in
        /// category". SingleOrDefault throws if a type carries more than one such attribute.
        /// </summary>
        public static string ConvertNodeTypeToConditionName(Type nodeType)
        {
            var nameAttribute = nodeType.GetCustomAttributes(true).OfType<NodeNameAttribute>().SingleOrDefault();
            if(nameAttribute != null)
                return nameAttribute.NodeName;

            var sb = new StringBuilder(50);

            var className = nodeType.Name;

            for(var n=0; n < className.Length; n++)
            {
                if (char.IsUpper(className[n]))
                {
                    if(n > 0)
                        sb.Append(" ");
                    sb.Append(char.ToLower(className[n]));
                    continue;
                }
                sb.Append(className[n]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reverses ConvertNodeTypeToConditionName. Names starting with "&lt;" are kept as they
        /// are, and others are turned back into PascalCase, so "in category" becomes InCategory. A
        /// type matches by its own name or by a NodeNameAttribute equal to either form. First
        /// throws InvalidOperationException when nothing matches.
        /// </summary>
        public static Type ConvertConditionNameToNodeType(string name)
        {
            string nodeName;

            if (name.StartsWith("<"))
                nodeName = name;
            else
            {
                var sb = new StringBuilder(name.Length);

                for (var n = 0; n < name.Length; n++)
                {
                    if (n == 0)
                        sb.Append(char.ToUpper(name[n]));
                    else if (name[n] == ' ')
                    {
                        // Skips the space and capitalises the letter after it.
                        n++;
                        sb.Append(char.ToUpper(name[n]));
                    }
                    else
                        sb.Append(name[n]);
                }

                nodeName = sb.ToString();
            }

            return typeof(Nodes).GetNestedTypes().First(n => n.Name == nodeName || hasMatchingNameAttribute(n, nodeName) || hasMatchingNameAttribute(n, name));
        }

        private static bool hasMatchingNameAttribute(Type n, string nodeName)
        {
            return n.GetCustomAttributes(true).OfType<NodeNameAttribute>().Any(a => a.NodeName == nodeName);
        }
    }
}
