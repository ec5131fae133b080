/*
 * Tells whether a changed file is a Directory.Build.props or Directory.Packages.props content
 * member of the component, matching the name case-insensitively. Files outside the component, or
 * members that are not ContentMember, give false.
 */
using nCrunch.Common;
using nCrunch.Core.ProjectItems;
using nCrunch.Core;
using nCrunch.Common.IO;

namespace nCrunch.Client.Synchronisation;

public static class SharedBuildConfigurationFile
{
	public static bool IsContentMember(SnapshotComponent component, FilePath filePath)
	{
		if (!component.MembersByFilePath.TryGetValue(filePath, out var member))
			return false;

		if (!(member is ContentMember))
			return false;

		var fileName = filePath.GetFileName();
		return fileName.CompareCaseInsensitive("Directory.Build.props") ||
		       fileName.CompareCaseInsensitive("Directory.Packages.props");
	}
}
