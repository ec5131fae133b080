/*
 * Pairs a setting value of any type with where it was specified.
 */
namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	public struct RdiSettingValue<TSettingType>
	{
		public TSettingType Value;
		public RdiSettingSpecifier SpecifiedBy;
	}
}
