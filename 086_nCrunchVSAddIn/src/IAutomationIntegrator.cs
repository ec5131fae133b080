/*
 * Contract over the Visual Studio automation object: initialise with a DTE2, jump to documents,
 * and reach the debugger and main window handle.
 */
using EnvDTE;
using EnvDTE80;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn
{
    public interface IAutomationIntegrator
    {
        void JumpToDocument(FilePath documentFilePath);
        void Initialise(DTE2 vsDTE);
        bool IsSystemEnabled { get; }
        Debugger GetDebuggerService();
        System.IntPtr GetMainWindowHandle();
    }
}
