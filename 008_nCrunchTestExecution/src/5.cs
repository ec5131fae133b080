/*
 * Declares a byte-backed enum of test discovery modes and a message constant for inconclusive
 * results.
 */
namespace nCrunch.TestExecution
{
    public enum TestDiscoveryMode : byte
    {
        Dynamic,
        OptimisedStatic
    }

    public static class TestConstants
    {
        /// <summary>
        /// Begins with two line breaks, which set it apart from any preceding text.
        /// </summary>
        public const string InconclusiveNote = "\r\n\r\nNCrunch: This test reported an inconclusive result.  You can adjust whether NCrunch should treat this result as a pass by using the 'Consider inconclusive tests as passing' NCrunch project-level configuration setting.";
    }
}
