using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Methods;

namespace nCrunch.Compiler
{
    /// <summary>
    /// Lets a test framework keep methods of a built assembly out of instrumentation.
    /// </summary>
    public interface IInstrumentationFilter
    {
        bool CheckIfMethodCanBeInstrumented(CilAssembly assembly, CilMethodDefinition method);
    }
}
