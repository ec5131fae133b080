/*
 * Supplies the product identifier and the executing assembly's version string used for update
 * checks.
 */
namespace nCrunch.VSAddIn;

public static class ProductInformation
{
    public static string VersionId = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
    public static string ProductId = "ncrunch";
}
