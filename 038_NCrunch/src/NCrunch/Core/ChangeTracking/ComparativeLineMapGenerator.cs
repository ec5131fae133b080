/*
 * Maps each line of an original text to the line of a new text where the same content is found, or
 * to -1 where it is not. The search is greedy and only moves forward, so the matched new-line
 * indices only rise and each new line is used at most once.
 */
namespace nCrunch.Core.ChangeTracking
{
    using nCrunch.Common;

    public static class ComparativeLineMapGenerator
    {
        public static DocumentLineMap GenerateLineMapUsingComparison(string originalContent, string newContent)
        {
            string[] originalLines = originalContent.SplitByLineEndings();
            string[] newLines = newContent.SplitByLineEndings();

            DocumentLineMap result = new DocumentLineMap(originalLines.Length, newLines.Length);

            int j = 0;
            int i = 0;
            // The loop ends once either array runs out. Example: original [a,b,c] and new [a,c]
            // give a→0, b→-1, c→1.
            for (; j < newLines.Length && i < originalLines.Length; i++)
            {
                string originalLine = originalLines[i];

                int prevJ = j;
                bool foundNewLine = false;

                for (; j < newLines.Length; j++)
                {
                    if (originalLine == newLines[j])
                    {
                        foundNewLine = true;
                        break;
                    }
                }

                if (foundNewLine)
                {
                    result.MapLine(i, j);
                    j++;
                }
                else
                {
                    result.MapLine(i, -1);
                    // Rewinding lets the next original line search from the same point, so an
                    // unmatched line does not use up any new lines.
                    j = prevJ;
                }
            }

            // Original lines left over after the new lines run out are marked -1.
            for (; i < originalLines.Length; i++)
                result.MapLine(i, -1);

            return result;
        }
    }
}
