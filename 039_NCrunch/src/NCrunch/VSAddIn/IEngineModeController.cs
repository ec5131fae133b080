/*
 * Lets callers read the engine modes and the selected mode, replace the list, restore the built-in
 * modes, and test whether a built-in mode is selected.
 */
using System.Collections.Generic;
using nCrunch.Client.EngineModes;

namespace nCrunch.VSAddIn
{
    public interface IEngineModeController
    {
        EngineMode[] EngineModes { get; }
        EngineMode CurrentMode { get; }
        void SetModes(IEnumerable<EngineMode> modes, bool adjustPipeline, bool assignEngineModesToConfiguration);
        void SetDefaultEngineModes();
        bool IsDefaultEngineModeSelected();
    }
}
