/*
 * Exposes the executing assembly's version string and a fixed product id, both passed to the
 * version check.
 */
using System.Reflection;

namespace nCrunch.VSAddIn
{
    public static class ProductInformation
    {
        public static string VersionId = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public static string ProductId = "ncrunch";
    }
}
