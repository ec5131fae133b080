/*
 * Shared is 0, so it is the default; User is 1.
 */
namespace nCrunch.Core.Settings
{
    public enum SettingScope
    {
        Shared,
        User
    }
}
