/*
 * Groups the overlay state kept for one frame identifier: saved control-flow and data-point popup
 * states and the selected frame index per scope. RdiRenderingSystem stores and reuses one instance
 * per identifier.
 */
using System.Collections.Generic;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiOverlayRetainedState
    {
        public readonly List<RdiControlFlowPopupRetainedState> ControlFlowPopupRetainedState = new List<RdiControlFlowPopupRetainedState>();
        public readonly List<RdiDataPointValuePopupRetainedState> DataPointValuePopupRetainedState = new List<RdiDataPointValuePopupRetainedState>();
        public readonly Dictionary<RdiScopeDurableId, uint> SelectedFrameIndexByScope = new Dictionary<RdiScopeDurableId, uint>();
    }
}
