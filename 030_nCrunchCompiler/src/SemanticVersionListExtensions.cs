/*
 * Returns the highest version in a sequence, first narrowing it by a wildcard selector: "3.*"
 * keeps major 3, and "3.1.*" keeps major 3 with minor 1.
 */
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Compiler
{
	public static class SemanticVersionListExtensions
	{
		public static SemanticVersion SelectVersion(this IEnumerable<SemanticVersion> versions, string selector)
		{
			if (selector.Contains("*"))
			{
				int desiredMajorVersion;
				var splitSelector = selector.Split('.');
				// TryParse leaves 0 when a part isn't numeric, so "x.*" matches major 0.
				int.TryParse(splitSelector[0], out desiredMajorVersion);

				if (splitSelector.Length == 2)
					versions = versions.Where(v => v.Major.Equals(desiredMajorVersion)).ToList();

				if (splitSelector.Length == 3)
				{
					int desiredMinorVersion;
					int.TryParse(splitSelector[1], out desiredMinorVersion);

					versions = versions.Where(v => v.Major.Equals(desiredMajorVersion) && v.Minor.Equals(desiredMinorVersion)).ToList();
				}
			}

			// A selector without "*", or with another part count, filters nothing; an empty result
			// makes First throw.
			return versions
				.OrderByDescending(v => v)
				.First();			
		}
	}
}
