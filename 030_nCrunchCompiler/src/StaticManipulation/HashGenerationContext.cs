/*
 * Carries state shared while generating hashes: the hashes of code file paths in the workspace.
 */
using System.Collections.Generic;

namespace nCrunch.Compiler.StaticManipulation
{
    public class HashGenerationContext
    {
        public HashSet<ulong> CodeFilePathHashesInWorkspace;
    }
}
