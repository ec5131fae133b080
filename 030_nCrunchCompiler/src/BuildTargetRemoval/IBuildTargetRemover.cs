using System.Collections.Generic;

namespace nCrunch.Compiler
{
    /// <summary>
    /// Stops targets of a project from doing anything in its build, by defining each again as an
    /// empty target where MSBuild reads it after the original (the last definition wins).
    /// </summary>
    public interface IBuildTargetRemover
    {
        void RemoveTargets(IList<string> targetNames);
    }
}
