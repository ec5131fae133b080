/*
 * Treats two FilePath values as equal by file name alone, ignoring directory and letter case, with
 * a hash that agrees with that equality.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Common.IO
{
    public class FileNameComparer : IEqualityComparer<FilePath>
    {
        public bool Equals(FilePath x, FilePath y)
        {
            return x.GetFileName().Equals(y.GetFileName(), StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(FilePath obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.GetFileName());
        }
    }
}
