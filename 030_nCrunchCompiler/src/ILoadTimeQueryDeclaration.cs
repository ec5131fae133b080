using System.Collections.Generic;
using nCrunch.Compiler.BuildDataExtraction;

namespace nCrunch.Compiler
{
    /// <summary>
    /// A module's own set of values to read from a project while it is loaded; the declaration is
    /// handed back, filled in, with the load results.
    /// </summary>
    public interface ILoadTimeQueryDeclaration
    {
        IList<IBuildQueryElement> GetLoadTimeQueryElements();
    }
}
