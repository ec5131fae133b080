/*
 * Lists the three settings for automatically enabling on startup: default, true or false.
 */
namespace nCrunch.Core.Configuration
{
    public enum AutoEnableOnStartupType
    {
        Default,
        True,
        False,
    }
}
