namespace nCrunch.VSAddIn
{
    abstract class LocalVsConstants
    {
        /// <summary>
        /// Constant for the output window kind.
        /// </summary>
        public const string vsWindowKindOutput = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}";

        /// <summary>
        /// Success HRESULT that editor service calls return; any other value signals failure.
        /// </summary>
        public const int S_OK = 0;
    }
}
