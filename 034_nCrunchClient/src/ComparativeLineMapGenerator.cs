/*
 * Builds a line map from an original text to a new text by matching lines on exact string
 * equality. It scans forward through the new lines, so matches keep their order, and maps each
 * original line to the index of its match or to -1.
 */
using nCrunch.Common;
using nCrunch.Core.ChangeTracking;

namespace nCrunch.Client
{
    public static class ComparativeLineMapGenerator
    {
        public static DocumentLineMap GenerateLineMapUsingComparison(string originalContent, string newContent)
        {
            var originalLines = originalContent.SplitByLineEndings();
            var newLines = newContent.SplitByLineEndings();

            var lineMap = new DocumentLineMap(originalLines.Length, newLines.Length);

            var iNew = 0;
            var iOld = 0;

            for (; iOld < originalLines.Length && iNew < newLines.Length; iOld++)
            {
                var originalLine = originalLines[iOld];

                var contextIOld = iNew;

                var foundMatch = false;

                for (; iNew < newLines.Length; iNew++)
                    if (originalLine == newLines[iNew])
                    {
                        foundMatch = true;
                        break;
                    }

                if (foundMatch == false)
                {
                    lineMap.MapLine(iOld, -1);
                    // Rewinding lets later lines still match. With old a,b,c and new a,c, b finds
                    // nothing and the cursor returns to 1, so c still maps to 1.
                    iNew = contextIOld;
                }
                else
                {
                    lineMap.MapLine(iOld, iNew);
                    iNew++;
                }
            }

            for (; iOld < originalLines.Length; iOld++)
                lineMap.MapLine(iOld, -1);

            return lineMap;
        }
    }
}
