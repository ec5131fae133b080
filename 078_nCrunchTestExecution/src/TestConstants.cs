/*
 * Holds the note text for inconclusive results. It begins with two line breaks so it forms its own
 * paragraph after any preceding text.
 */
namespace nCrunch.TestExecution
{
    public static class TestConstants
    {
        public const string InconclusiveNote = "\r\n\r\nNCrunch: This test reported an inconclusive result.  You can adjust whether NCrunch should treat this result as a pass by using the 'Consider inconclusive tests as passing' NCrunch project-level configuration setting.";
    }
}
