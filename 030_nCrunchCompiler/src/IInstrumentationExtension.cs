using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler.Cil;

namespace nCrunch.Compiler
{
    /// <summary>
    /// A module's step on a component's assembly once it has been instrumented, such as checking
    /// it for constructs that need a warning in the build output.
    /// </summary>
    public interface IInstrumentationExtension : IModuleExtension
    {
        void PerformPostInstrumentationTasks(CilAssembly assembly, BuildOutput buildOutput);
    }
}
