using System.Collections.Generic;
using nCrunch.Compiler.BuildDataExtraction;

namespace nCrunch.Compiler.PlatformTypes
{
    /// <summary>
    /// Decides from values read while a project loads whether a platform applies to it. The load
    /// asks each factory's query elements, then takes the platform type of the first factory that
    /// applies.
    /// </summary>
    public interface IPlatformTypeFactory : ILoadTimeQueryDeclaration
    {
        bool CheckIfApplies();

        IBuildPlatformType CreatePlatformType();
    }
}
