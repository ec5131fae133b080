/*
 * Holds the version string of the executing assembly, plus a fixed product identifier.
 */
namespace nCrunch.VSAddIn
{
	using System.Reflection;
	public static class ProductInformation
	{
		public static string VersionId = Assembly.GetExecutingAssembly().GetName().Version.ToString();
		public static string ProductId = "nCrunchVS2022";
	}
}
