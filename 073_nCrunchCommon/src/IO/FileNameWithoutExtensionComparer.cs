/*
 * Treats FilePath values as equal by their extensionless file name through
 * HasSameExtensionlessFileName, hashing that name case-insensitively.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Common.IO
{
    public class FileNameWithoutExtensionComparer : IEqualityComparer<FilePath>
    {
        public bool Equals(FilePath x, FilePath y)
        {
            return x.HasSameExtensionlessFileName(y);
        }

        public int GetHashCode(FilePath obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.GetExtensionlessFileName());
        }
    }
}
