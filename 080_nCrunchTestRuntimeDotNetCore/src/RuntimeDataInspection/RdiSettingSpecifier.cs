/*
 * A byte enum recording where a setting came from; zero means none.
 */
namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	public enum RdiSettingSpecifier : byte
	{
		None = 0,
		ConfigSetting = 1,
		TestAttribute = 2,
		InlineComment = 3
	}
}
