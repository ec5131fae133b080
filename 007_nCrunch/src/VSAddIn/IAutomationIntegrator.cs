/*
 * Initialise takes the root DTE2 automation object, and GetDebuggerService returns an EnvDTE
 * Debugger.
 */
namespace nCrunch.VSAddIn
{
    using Microsoft.VisualStudio.Shell.Interop;
    using EnvDTE;
    using EnvDTE80;

    public interface IAutomationIntegrator : IAutomationIntegratorShared
    {
        void Initialise(DTE2 vsDTE);
        Debugger GetDebuggerService();
    }
}
