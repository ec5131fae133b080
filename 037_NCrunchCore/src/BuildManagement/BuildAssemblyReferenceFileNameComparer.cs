/*
 * Lets collections treat two AssemblyReferenceFile items as equal when FileNameComparer equates
 * their paths. GetHashCode hashes the same path, so equal items always produce equal hashes.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Compiler.BuildDataExtraction;

namespace nCrunch.Core.BuildManagement
{
    public class BuildAssemblyReferenceFileNameComparer : IEqualityComparer<AssemblyReferenceFile>
    {
        private readonly FileNameComparer _fileNameComparer;

        public BuildAssemblyReferenceFileNameComparer()
        {
            _fileNameComparer = new FileNameComparer();
        }

        public bool Equals(AssemblyReferenceFile x, AssemblyReferenceFile y)
        {
            return _fileNameComparer.Equals(x.Path, y.Path);
        }

        public int GetHashCode(AssemblyReferenceFile obj)
        {
            return _fileNameComparer.GetHashCode(obj.Path);
        }
    }
}
