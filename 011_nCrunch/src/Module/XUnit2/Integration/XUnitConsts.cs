namespace nCrunch.Module.XUnit2.Integration
{
    /// <summary>
    /// Constants provided by the XUnit2 module
    /// </summary>
    public static class XUnitConsts
    {
        /// <summary>
        /// Gets the name of the Test Case class custom trait
        /// </summary>
        public const string TestCaseClassName = nameof(TestCaseClassName);

        /// <summary>
        /// Gets the name of the SerializedTestData custom trait
        /// </summary>
        public const string SerializedTestData = nameof(SerializedTestData);
    }
}
