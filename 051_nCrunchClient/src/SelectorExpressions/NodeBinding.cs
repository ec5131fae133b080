/*
 * Pairs a structural selector node with an integer node index; both are set once by the
 * constructor and cannot be changed from outside.
 */
namespace nCrunch.Client.SelectorExpressions;

using static nCrunch.Client.Model.TestSelectorExpressions.Nodes;

public class NodeBinding
{
    public NodeBinding(StructuralNode node, int nodeIndex)
    {
        Node = node;
        NodeIndex = nodeIndex;
    }

    public StructuralNode Node { get; private set; }
    public int NodeIndex { get; private set; }
}
