/*
 * A byte enum choosing between showing a type name, with or without a warning, and calling
 * ToString.
 */
namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	public enum RdiTypeHandlingStrategy : byte
	{
		UseTypeName = 0,
		UseTypeNameAndWarnAboutToStringSideEffects = 1,
		CallToString = 2
	}
}
