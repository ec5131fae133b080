/*
 * Pairs a buildable project with the version it was expected to have and the version actually
 * returned, and reports whether the two strings match.
 */
namespace nCrunch.Core.BuildManagement
{
	public class ReturnedBuildableProject
	{
		public ReturnedBuildableProject(nCrunch.Compiler.IBuildableProject buildableProject, string expectedVersion, string returnedVersion)
		{
			BuildableProject = buildableProject;
			ExpectedVersion = expectedVersion;
			ReturnedVersion = returnedVersion;
		}

		public nCrunch.Compiler.IBuildableProject BuildableProject { get; private set; }

		public string ExpectedVersion { get; private set; }

		public string ReturnedVersion { get; private set; }

		public bool IsExpectedMSBuildVersion
		{
			get
			{
				// Ordinal, case-sensitive comparison, so "15.0" and "15.0 " differ, while two null
				// versions count as a match.
				return ExpectedVersion == ReturnedVersion;
			}
		}
	}
}
