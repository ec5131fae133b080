namespace nCrunch.TestExecution
{
    /// <summary>
    /// Characters with a meaning of their own inside a test name. A test name is split into its
    /// elements at each SubElement outside quotes and parameters, unless a backslash escapes it
    /// (see TestNameSlicer and TestName.GetLastPeriodIndexOutsideParameters).
    /// </summary>
    public static class ReservedSeparators
    {
        public const string SubElement = ".";
    }
}
