/*
 * Key strings for the NUnit test id, fixture id and suite test-case-count metadata entries.
 */
namespace nCrunch.Module.NUnit3.Integration
{
	internal class NUnit3MetadataKeys
	{
		public const string NUnitId = "NUnitId";
		public const string NUnitFixtureId = "NUnitFixtureId";
		public const string NUnitSuiteTestCaseCount = "NUnitSuiteTestCaseCount";
	}
}
