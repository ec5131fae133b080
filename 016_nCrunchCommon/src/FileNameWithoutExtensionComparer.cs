/*
 * Treats two file paths as equal when their extensionless file names match, and hashes that name
 * case-insensitively under the invariant culture so paths can key hashed collections.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.IO;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member 

namespace nCrunch.Common
{
    public class FileNameWithoutExtensionComparer : IEqualityComparer<FilePath>
    {
        public bool Equals(FilePath x, FilePath y)
        {
            return x.HasSameExtensionlessFileName(y);
        }

        public int GetHashCode(FilePath obj)
        {
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj.GetExtensionlessFileName());
        }
    }
}
