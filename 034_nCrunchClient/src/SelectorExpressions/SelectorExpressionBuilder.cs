/*
 * Builds an editable tree view of a test selector expression inside a scrolling panel.
 * SetExpression lays out every node, giving each a condition combo box, an optional parameter text
 * box, operator combo boxes between siblings and an "Add Condition" link, and records connector
 * lines that OnPaint draws. The event handlers change the node tree in place and then call
 * refresh, which rebuilds every control from _rootNode while keeping the scroll position.
 * RootNodeChanged fires whenever _rootNode is replaced by a different object. Node types are the
 * nested types of Nodes, and display names are converted to and from type names.
 */
using nCrunch.Client.Model.TestSelectorExpressions;
using static nCrunch.Client.Model.TestSelectorExpressions.Nodes;
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text;

namespace nCrunch.Client.SelectorExpressions
{
    public class SelectorExpressionBuilder : Panel
    {
        private SelectorNode _rootNode;
        private const string _remove = "<remove>";

        /// <summary>
        /// Connector lines are stored in scrolled content coordinates; SetExpression clears them
        /// and OnPaint offsets them by the scroll position.
        /// </summary>
        IList<Line> _lines = new List<Line>();

        private double _scalingFactor;
        private int _indent;

        /// <summary>
        /// Sizes are scaled from 96 DPI. At 96 DPI the factor is 1, which gives an indent of 10,
        /// node height 26 and half height 13; at 144 DPI these become 15, 39 and 19. The node
        /// heights are static, so they are shared by every instance.
        /// </summary>
        public SelectorExpressionBuilder()
        {
            using (var graphics = CreateGraphics())
            {
                _scalingFactor = graphics.DpiX/96.0;
            }
            _indent = (int)(_scalingFactor*10);
            SelectorNode.VisibleNodeHeight = (int)(_scalingFactor*26);
            SelectorNode.HalfVisibleNodeHeight = SelectorNode.VisibleNodeHeight/2;
        }

        /// <summary>
        /// Scrolling is always on and the setter ignores its value, so the layout can grow past the
        /// visible area.
        /// </summary>
        public override bool AutoScroll
        {
            get { return true; }
            set { }
        }

        public event EventHandler RootNodeChanged;

        public SelectorNode RootNode
        {
            get { return _rootNode; }
        }

        /// <summary>
        /// Rebuilds all controls and lines from the given tree. Setting parent links must come
        /// first, because the position pass and removeNode both read Parent.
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

            // A null expression leaves the panel empty, with no controls and no lines.
            if (rootNode == null)
                return;

            rootNode.SetParentNodes(null);

            calculateNodeTopPositions(rootNode);
            
            var structuralRootNode = rootNode as StructuralNode;
            if (structuralRootNode == null)
                addSingleRootNode(rootNode);
            else
                addNodes(structuralRootNode, _indent);

            Refresh();
        }

        /// <summary>
        /// A root that is not structural gets a link with a null tag, so AddConditionButtonClicked
        /// wraps the root in a new structural node.
        /// </summary>
        private void addSingleRootNode(SelectorNode rootNode)
        {
            var controls = new List<Control>();
            controls.Add(addNode(null, rootNode, _indent));
            controls.Add(createAddConditionLinkLabel(null, _indent, rootNode.Top + SelectorNode.VisibleNodeHeight));

            createVerticalLineStructure(controls);
        }

        /// <summary>
        /// Positions are computed top-down: a node is centred on the space its children use, then
        /// shifted by the space its parent gives to the siblings above it. For example, if the
        /// children use 78 pixels at 96 DPI, Top is 78/2 - 13 = 26 before the parent offset is
        /// added.
        /// </summary>
        private void calculateNodeTopPositions(SelectorNode node)
        {
            node.Top = node.GetSpaceUsedByAllChildren(_scalingFactor)/2 - SelectorNode.HalfVisibleNodeHeight;

            if (node.Parent != null)
                node.Top += node.Parent.GetSpaceUsedAboveChildNode(node, _scalingFactor);

            var structuralNode = node as StructuralNode;

            if (structuralNode != null)
                foreach (var child in structuralNode.Nodes)
                    calculateNodeTopPositions(child);            
        }

        private void addNodes(StructuralNode node, int indent)
        {
            var controls = new List<Control>();
            for (var i = 0; i < node.Nodes.Length; ++i)
            {
                if (i > 0)
                {
                    var prevTop = node.Nodes[i - 1].Top;
                    // Each operator box sits halfway between two siblings; tops of 0 and 52 put it
                    // at 26.
                    var midpoint = (node.Nodes[i].Top - prevTop) / 2 + prevTop;
                    var @operator = createOperatorSelector(new OperatorBinding(node, i-1), node.Operators[i - 1], indent, midpoint);
                    controls.Add(@operator);
                }

                
                var nodeControl = addNode(new NodeBinding(node, i), node.Nodes[i], indent);
                controls.Add(nodeControl);
            }

            // This reads the last child, so a structural node with an empty Nodes array would
            // throw here.
            var addConditionButton = createAddConditionLinkLabel(node, indent, node.Nodes[node.Nodes.Length-1].Top + SelectorNode.VisibleNodeHeight);
            controls.Add(addConditionButton);

            createVerticalLineStructure(controls);
        }

        private void createVerticalLineStructure(IList<Control> controls)
        {
            var lastNode = controls[controls.Count - 1];
            var structuralNodeMiddle = lastNode.Top + lastNode.Height/2;

            var verticalLineLeft = controls.First().Left;
            var betweenNodes = verticalLineLeft - (int)(5*_scalingFactor);

            var firstNode = controls.First();
            _lines.Add(new Line(betweenNodes, firstNode.Top + firstNode.Height / 2, betweenNodes, structuralNodeMiddle));

            for (var i = 0; i < controls.Count; ++i)
            {
                var pos = controls[i].Top + controls[i].Height / 2;
                _lines.Add(new Line(betweenNodes, pos, verticalLineLeft, pos));
            }
        }

        /// <summary>
        /// Each node gets its own panel. Its width is the widths of its inner controls plus one
        /// indent between each pair: one 200-pixel combo gives left 210 and width 200, and adding a
        /// parameter box gives left 420 and width 410.
        /// </summary>
        private Panel addNode(NodeBinding binding, SelectorNode node, int indent)
        {
            var panel = new Panel();
            panel.Left = indent;
            panel.Height = SelectorNode.VisibleNodeHeight;
            panel.Top = node.Top;

            var left = 0;

            var structuralNode = node as StructuralNode;
            // The structural check comes before this call, so a nested node still gets a condition
            // selector before its children are laid out.
            createConditionSelector(binding, panel, ConvertNodeTypeToConditionName(node.GetType()), ref left);

            var paramNode = node as FunctionalNodeWithParameter;
            if (paramNode != null)
                createParameterText(paramNode, panel, paramNode.Parameter, ref left);

            var paramIntNode = node as FunctionalNodeWithIntParameter;
            if (paramIntNode != null)
                createParameterText(paramIntNode, panel, paramIntNode.Parameter.ToString(), ref left);

            panel.Width = left - _indent;

            Controls.Add(panel);

            // Children are indented past this node's panel. With indent 10 and left 210 at 96 DPI,
            // a stub runs from x 210 to 215, the children's vertical line sits at 215 and the
            // children start at 220.
            if (structuralNode != null)
            {
                var midPoint = node.Top + SelectorNode.HalfVisibleNodeHeight;
                _lines.Add(new Line(indent+left-_indent, midPoint, indent + left - (int)(5 * _scalingFactor), midPoint));

                addNodes(structuralNode, indent + left);
            }

            return panel;
        }

        private void createParameterText(FunctionalNode node, Panel panel, string defaultValue, ref int left)
        {
            // The text is set before TextChanged is hooked up, so filling in the starting value
            // does not write back into the node.
            var comboBox = new TextBox
            {
                Text = defaultValue,
                Top = 2,
                Width = (int)(200 * _scalingFactor),
                Height = SelectorNode.VisibleNodeHeight,
                Visible = true,
                Left = left,
                Tag = node
            };
            comboBox.TextChanged += ParameterTextChanged;

            left += comboBox.Width + _indent;

            panel.Controls.Add(comboBox);
        }

        /// <summary>
        /// The node is taken from the Tag, so edits are written straight into the tree without a
        /// rebuild.
        /// </summary>
        private void ParameterTextChanged(object sender, EventArgs e)
        {
            var comboBox = (TextBox)sender;

            if (comboBox.Tag is FunctionalNodeWithParameter)
                ((FunctionalNodeWithParameter)comboBox.Tag).Parameter = comboBox.Text;

            else if (comboBox.Tag is FunctionalNodeWithIntParameter)
            {
                int intValue;
                // Empty or non-numeric text becomes 0. Setting Text to "0" raises this handler
                // again, and that second call parses 0 and stores it.
                if (!int.TryParse(comboBox.Text, out intValue))
                {
                    intValue = 0;
                    comboBox.Text = intValue.ToString();
                }

                ((FunctionalNodeWithIntParameter)comboBox.Tag).Parameter = intValue;
            }
        }

        private LinkLabel createAddConditionLinkLabel(StructuralNode node, int left, int top)
        {
            var linkLabel = new LinkLabel
            {
                AutoSize = true,
                Left = left,
                Top = top + (int)(4*_scalingFactor),
                Text = "Add Condition",
                Tag = node
            };
            linkLabel.Click += AddConditionButtonClicked;

            Controls.Add(linkLabel);
            return linkLabel;
        }

        /// <summary>
        /// A null binding marks the root selector, which gets no "&lt;remove&gt;" entry and no
        /// "&lt;nested condition&gt;" entry. Items are every node type name in alphabetical order.
        /// </summary>
        private void createConditionSelector(NodeBinding binding, Panel panel, string defaultValue, ref int left)
        {
            var comboBox = new ComboBox
            {
                Width = (int) (200*_scalingFactor),
                Height = SelectorNode.VisibleNodeHeight,
                Visible = true,
                Left = left,
                Tag = binding,
                Top = 2
            };

            if (binding != null)
                comboBox.Items.Add(_remove);

            var nodeNames = typeof(Client.Model.TestSelectorExpressions.Nodes).GetNestedTypes().Select(ConvertNodeTypeToConditionName).OrderBy(n => n);
            foreach (var nodeTypeName in nodeNames)
            {
                if (binding == null && nodeTypeName == "<nested condition>")
                    continue;

                comboBox.Items.Add(nodeTypeName);
                if (nodeTypeName == defaultValue)
                    comboBox.SelectedIndex = comboBox.Items.Count - 1;
            }
            // The handler is attached after the starting item is selected, so building the control
            // does not trigger a node replacement.
            comboBox.SelectedIndexChanged += ConditionSelectorChanged;

            left += comboBox.Width + _indent;

            panel.Controls.Add(comboBox);
        }

        private ComboBox createOperatorSelector(OperatorBinding binding, StructuralNode.Operator defaultValue, int left, int top)
        {
            var comboBox = new ComboBox
            {
                Width = (int)(60 * _scalingFactor),
                Height = SelectorNode.VisibleNodeHeight,
                Visible = true,
                Left = left,
                Top = top + 2,
                Tag = binding
            };

            // OperatorTypeChanged casts SelectedIndex back to the enum, so this list order has to
            // match the enum values, which must run 0, 1, 2 and so on.
            foreach (var op in Enum.GetNames(typeof(StructuralNode.Operator)))
            {
                comboBox.Items.Add(op);
                if (op == defaultValue.ToString())
                    comboBox.SelectedIndex = comboBox.Items.Count - 1;
            }

            comboBox.SelectedIndexChanged += OperatorTypeChanged;

            Controls.Add(comboBox);
            return comboBox;
        }

        /// <summary>
        /// A null tag means the root is not structural: the old root and a new True node become the
        /// two children of a new structural root. Otherwise a True node is appended to the existing
        /// node. In both cases an AND operator is appended, which keeps one fewer operator than
        /// there are nodes.
        /// </summary>
        public void AddConditionButtonClicked(object sender, EventArgs e)
        {
            var linkLabel = (LinkLabel) sender;

            var structuralNode = (StructuralNode) linkLabel.Tag;

            List<SelectorNode> nodes;
            List<StructuralNode.Operator> operators;

            var isExpectingRootNodeChanged = false;

            if (structuralNode == null)
            {
                nodes = new List<SelectorNode> {_rootNode};
                operators = new List<StructuralNode.Operator>();

                structuralNode = new StructuralNode();
                _rootNode = structuralNode;

                isExpectingRootNodeChanged = true;
            }
            else
            {
                nodes = new List<SelectorNode>(structuralNode.Nodes);
                operators = new List<StructuralNode.Operator>(structuralNode.Operators);
            }

            nodes.Add(new True());
            structuralNode.Nodes = nodes.ToArray();

            operators.Add(StructuralNode.Operator.AND);
            structuralNode.Operators = operators.ToArray();

            // The tree is rebuilt before RootNodeChanged fires, so listeners already see the new
            // layout.
            refresh();

            if (isExpectingRootNodeChanged)
                triggerRootNodeChangedEvent();
        }


        public void OperatorTypeChanged(object sender, EventArgs e)
        {
            var comboBox = (ComboBox)sender;
            var binding = (OperatorBinding)comboBox.Tag;

            binding.Node.Operators[binding.OperatorIndex] = (StructuralNode.Operator)comboBox.SelectedIndex;
        }

        /// <summary>
        /// Choosing a condition replaces the bound node with a new instance of the matching type,
        /// or replaces the root when the binding is null.
        /// </summary>
        public void ConditionSelectorChanged(object sender, EventArgs e)
        {
            var comboBox = (ComboBox) sender;
            var binding = (NodeBinding) comboBox.Tag;

            if (comboBox.Text == _remove)
            {
                removeNode(binding);
                refresh();
                return;
            }

            // Text typed into the box that is not one of its items is ignored.
            if (!comboBox.Items.Contains(comboBox.Text))
                return;

            // The node type needs a parameterless constructor, and any settings of the replaced
            // node are lost.
            var newNode = (SelectorNode) Activator.CreateInstance(ConvertConditionNameToNodeType(comboBox.Text));

            bool rootNodeReplaced = false;

            if (binding == null)
            {
                _rootNode = newNode;
                rootNodeReplaced = true;
            }
            else
                binding.Node.Nodes[binding.NodeIndex] = newNode;

            if (newNode is StructuralNode)
            {
                var structuralNode = (StructuralNode)newNode;
                // A new structural node starts with two True children and one operator holding the
                // enum's zero value.
                structuralNode.Nodes = new SelectorNode[] { new True(), new True() };
                structuralNode.Operators = new StructuralNode.Operator[1];
            }

            if (rootNodeReplaced)
                triggerRootNodeChangedEvent();
            
            refresh();
        }

        /// <summary>
        /// When only two children remain, the structural node is replaced by the remaining child,
        /// either in its parent or as the root. Otherwise the node and one neighbouring operator
        /// are removed: index 0 drops operator 0, and index k drops operator k-1. For example,
        /// removing B from A o0 B o1 C leaves A o1 C.
        /// </summary>
        private void removeNode(NodeBinding binding)
        {
            if (binding.Node.Nodes.Length == 2)
            {
                var nodeToKeep = binding.NodeIndex == 0 ? binding.Node.Nodes[1] : binding.Node.Nodes[0];

                if (binding.Node.Parent == null)
                {
                    _rootNode = nodeToKeep;
                    triggerRootNodeChangedEvent();
                }
                else
                    binding.Node.Parent.ReplaceNode(binding.Node, nodeToKeep);
            }
            else
            {
                var nodes = new List<SelectorNode>(binding.Node.Nodes);
                nodes.RemoveAt(binding.NodeIndex);
                binding.Node.Nodes = nodes.ToArray();

                var operatorIndex = binding.NodeIndex == 0 ? 0 : binding.NodeIndex - 1;

                var operators = new List<StructuralNode.Operator>(binding.Node.Operators);
                operators.RemoveAt(operatorIndex);
                binding.Node.Operators = operators.ToArray();
            }
        }

        private void triggerRootNodeChangedEvent()
        {
            if (RootNodeChanged != null) 
                RootNodeChanged.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// The scroll offsets are saved before the rebuild and restored after it, so editing does
        /// not jump the view back to the top.
        /// </summary>
        private void refresh()
        {
            var x = this.HorizontalScroll.Value;
            var y = this.VerticalScroll.Value;

            SetExpression(_rootNode);

            this.HorizontalScroll.Value = x;
            this.HorizontalScroll.Value = x;
            this.VerticalScroll.Value = y;
            this.VerticalScroll.Value = y;
            Refresh();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // AutoScrollPosition is negative when scrolled, so this translation moves the stored
            // lines together with the child controls.
            var mat = new System.Drawing.Drawing2D.Matrix(1,0,0,1,AutoScrollPosition.X,AutoScrollPosition.Y);
            e.Graphics.Transform = mat;

            foreach (var line in _lines)
                line.Draw(e.Graphics); 

            base.OnPaint(e);
        }

        /// <summary>
        /// A NodeNameAttribute name is used when present, and more than one such attribute makes
        /// SingleOrDefault throw. Otherwise the type name is split at each capital letter and
        /// lowercased, so AbcDef becomes "abc def".
        /// </summary>
        public static string ConvertNodeTypeToConditionName(Type nodeType)
        {
            var nameAttributes = nodeType.GetCustomAttributes(true).OfType<NodeNameAttribute>();
            var nameAttribute = nameAttributes.SingleOrDefault();
            if (nameAttribute != null)
                return nameAttribute.NodeName;

            var sb = new StringBuilder(50);
            var nodeTypeName = nodeType.Name;

            for (var i = 0; i < nodeTypeName.Length; ++i)
            {
                if (char.IsUpper(nodeTypeName[i]))
                {
                    if (i > 0)
                        sb.Append(" ");

                    sb.Append(char.ToLower(nodeTypeName[i]));
                }
                else
                    sb.Append(nodeTypeName[i]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// This reverses ConvertNodeTypeToConditionName: "abc def" becomes AbcDef. Names starting
        /// with "&lt;" come only from attributes and are used as they are. The lookup accepts a
        /// type name match or an attribute match on either form of the name, and First throws when
        /// nothing matches.
        /// </summary>
        public static Type ConvertConditionNameToNodeType(string name)
        {
            string nodeName;

            if (name.StartsWith("<"))
            {
                nodeName = name;
            }
            else
            {
                var sb = new StringBuilder(name.Length);
                for (var i = 0; i < name.Length; ++i)
                {
                    if (i == 0)
                        sb.Append(char.ToUpper(name[i]));
                    else if (name[i] == ' ')
                    {
                        ++i; // Skip the space
                        sb.Append(char.ToUpper(name[i]));
                    }
                    else
                        sb.Append(name[i]);
                }

                nodeName = sb.ToString();
            }

            return typeof(Client.Model.TestSelectorExpressions.Nodes).GetNestedTypes().First(n => n.Name == nodeName || hasMatchingNameAttribute(n, nodeName) || hasMatchingNameAttribute(n, name));
        }

        static bool hasMatchingNameAttribute(Type n, string nodeName)
        {
            return n.GetCustomAttributes(true).OfType<NodeNameAttribute>().Any(a => a.NodeName == nodeName);
        }
    }
}
