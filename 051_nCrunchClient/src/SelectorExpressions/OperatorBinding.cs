/*
 * Pairs a structural selector node with an operator index; both are fixed by the constructor
 * because their setters are private.
 */
namespace nCrunch.Client.SelectorExpressions;

using static nCrunch.Client.Model.TestSelectorExpressions.Nodes;

public class OperatorBinding
{
    public OperatorBinding(StructuralNode node, int operatorIndex)
    {
        Node = node;
        OperatorIndex = operatorIndex;
    }

    public int OperatorIndex { get; private set; }
    public StructuralNode Node { get; private set; }
}
