/*
 * Declares a module extension contract whose single method returns a list of build query elements.
 */
using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler.BuildDataExtraction;

namespace nCrunch.Compiler
{
    public interface ISnapshotComponentLoadTimeExtension : IModuleExtension
    {
        IList<IBuildQueryElement> GetLoadTimeQueryElements();
    }
}
