/*
 * Dialog for editing a test selector expression in a SelectorExpressionBuilder. The incoming node
 * is copied through its binary form before editing, and SelectorNode returns another binary copy,
 * so the caller's tree and the builder's tree are separate objects. OK and Cancel set DialogResult
 * and close the form.
 */
using System;
using System.Windows.Forms;
using nCrunch.Client.Model.TestSelectorExpressions;

namespace nCrunch.Client.Model.TestSelectorExpressions
{
    public partial class TestFilterWindow : Form
    {
        public TestFilterWindow(SelectorNode selectorNode)
        {
            InitializeComponent();

            // With no expression given, editing starts from a True node.
            if (selectorNode == null)
                selectorNode = new Nodes.True();
            else
                selectorNode = Client.Model.TestSelectorExpressions.SelectorNode.FromBinary(selectorNode.ToBinary());
            ExpressionBuilder.SetExpression(selectorNode);
        }

        public SelectorNode SelectorNode
        {
            get
            {
                // An empty builder returns null instead of a copy.
                if (ExpressionBuilder.RootNode == null)
                    return null;
                return Client.Model.TestSelectorExpressions.SelectorNode.FromBinary(ExpressionBuilder.RootNode.ToBinary());
            }
        }

        private void OKButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
