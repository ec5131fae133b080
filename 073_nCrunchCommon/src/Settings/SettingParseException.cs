/*
 * Exception type for setting parse failures; it carries no message or data.
 */
namespace nCrunch.Common.Settings
{
    public class SettingParseException : System.Exception
    {
        public SettingParseException()
        {
        }
    }
}
