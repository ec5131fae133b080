/*
 * Two FilePath equality comparers that match by name alone, ignoring the directory. One compares
 * full file names ignoring case. The other defers to HasSameExtensionlessFileName and hashes the
 * extensionless name ignoring case.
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
