/*
 * Holds two constants: a window-kind identifier string and a zero status code.
 */
namespace nCrunch.VSAddIn
{
    internal abstract class LocalVsConstants
    {
        public const string vsWindowKindOutput = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}";

        public const int S_OK = 0;
    }
}
