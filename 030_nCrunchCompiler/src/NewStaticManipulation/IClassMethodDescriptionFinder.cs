/*
 * Fills the given ClassMethodData with method descriptions from one CilAssembly, using a
 * path-keyed MemberId map; a flag controls storing impact hashes.
 */
using System.Collections.Generic;
using nCrunch.Compiler.Cil;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.StaticManipulation
{
    public interface IClassMethodDescriptionFinder
    {
        void ExtractClassMethodDescriptionsForAssembly(ClassMethodData methodData, IDictionary<string, MemberId> codeFileIdsByFilePath, CilAssembly assembly, bool storeImpactHashes);
    }
}
