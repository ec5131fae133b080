/*
 * Contract for hooking into the IDE automation model and retrieving its debugger.
 */
using EnvDTE;
using EnvDTE80;

namespace nCrunch.VSAddIn
{
	public interface IAutomationIntegrator : IAutomationIntegratorShared
	{
		void Initialise(DTE2 vsDTE);
        Debugger GetDebuggerService();
    }
}
