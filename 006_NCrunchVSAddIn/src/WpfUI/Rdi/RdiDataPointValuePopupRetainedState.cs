/*
 * Holds a data point's durable id together with a left and top position as plain public fields.
 */
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiDataPointValuePopupRetainedState
    {
        public RdiDataPointDurableId Id;
        public double Left;
        public double Top;
    }
}
