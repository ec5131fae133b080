/*
 * Holds the saved position of a control-flow popup and the durable id of the line it belongs to.
 */
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
	public class RdiControlFlowPopupRetainedState
	{
		public double Left;
		public RdiControlFlowLineDurableId Id;
		public double Top;
	}
}
