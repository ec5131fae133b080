/*
 * Enumerates Visual Studio releases, each with an explicit integer value.
 */
namespace nCrunch.TestExecution
{
    public enum VisualStudioVersion
    {
        VS2008 = 9,
        VS2010 = 10,
        VS2012 = 11,
        VS2013 = 12,
        /// <summary>
        /// Values jump from 12 to 14, so none equals 13.
        /// </summary>
        VS2015 = 14,
        VS2017 = 15,
    }
}
