/*
 * Converts a character column in a line of text to an x offset.
 */
namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public static class RdiColumnLocator
    {
        /// <summary>
        /// Sums the widths of the characters before the column, counting a tab as tabSize widths,
        /// and returns -1 when the column is at or past the end of the line. For "\tab" with width
        /// 7 and tab size 4, column 2 gives 28 + 7 = 35.
        /// </summary>
        public static double LocateColumnXPosition(string textLine, int columnIndex, double charWidth, int tabSize)
        {
            double xPos = 0;

            if (columnIndex >= textLine.Length)
                return -1;

            for (int index = 0; index < columnIndex; index++)
            {
                if (textLine[index] == '\t')
                    xPos = xPos + (charWidth * tabSize);
                else
                    xPos = xPos + charWidth;
            }

            return xPos;
        }
    }
}
