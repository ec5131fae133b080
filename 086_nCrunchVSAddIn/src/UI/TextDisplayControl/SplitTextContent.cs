/*
 * Splits a string into display lines at each '\n', and cuts any line longer than maxLineLength,
 * preferably just after a space. Line starts are kept as sorted offsets into the original string,
 * and a line ends where the next begins, so its text keeps its trailing '\r' and '\n'. Hyperlinks
 * are split at line boundaries and stored per line, so lookups by line, the nearest-link search
 * and the scaled hyperlink map only read per-line data. Drawing a line turns its text into one
 * chunk, cuts it at hyperlink bounds, then cuts again at the selection bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.UI;
using Hyperlink = nCrunch.Client.UI.Hyperlink;

namespace nCrunch.VSAddIn.UI.TextDisplayControl
{
    public class SplitTextContent
    {
        /// <summary>
        /// Ascending offsets of each display line's start, the first being 0; line i covers offsets
        /// from this value up to the next entry, or up to the content length for the last line.
        /// </summary>
        private readonly int[] m_indexesOfLineStarts;
        /// <summary>
        /// For each line, the hyperlink pieces lying on it, or null when there are none; a
        /// hyperlink crossing lines is stored as one piece per line.
        /// </summary>
        private readonly List<Hyperlink>[] m_hyperlinkStartLines;
        private readonly bool[] m_lineContainsHyperlink;
        private readonly string m_content;
        private readonly bool m_hasHyperlink;

        public SplitTextContent(string content, int maxLineLength, List<Hyperlink> hyperlinks)
        {
            // A zero maximum length gives an empty layout with no lines, and the content is not
            // kept.
            if (maxLineLength == 0)
            {
                m_content = string.Empty;
                m_indexesOfLineStarts = new int[0];
                m_hyperlinkStartLines = new List<Hyperlink>[0];
                return;
            }

            var indexesOfLineStarts = FindIndexesOfLinesThatStartActualLines(content);

            // New starts are inserted directly after the current node, so the loop visits them
            // next and keeps cutting until every piece fits. Example: "aaaa bbbb cccc" with
            // maximum 8 gets starts 0, 5 and 10, giving "aaaa ", "bbbb " and "cccc".
            for (var lineStart = indexesOfLineStarts.First; lineStart != null; lineStart = lineStart.Next)
            {
                var lineStartPosition = lineStart.Value;
                var nextLine = lineStart.Next == null ? content.Length : lineStart.Next.Value;

                if (nextLine - lineStart.Value > maxLineLength)
                {
                    var newStartForSubLine = FindBestStartPositionForLineOfMaxLength(lineStartPosition, maxLineLength, content);
                    indexesOfLineStarts.AddAfter(lineStart, newStartForSubLine);
                }
            }

            m_indexesOfLineStarts = indexesOfLineStarts.ToArray();
            m_hyperlinkStartLines = new List<Hyperlink>[m_indexesOfLineStarts.Length];
            m_content = content;

            // Needs the line starts and content set above, since placing hyperlinks uses the line
            // lookup.
            PopulateHyperlinkStartLines(hyperlinks);

            m_lineContainsHyperlink = new bool[m_hyperlinkStartLines.Length];
            for (var index = 0; index < m_hyperlinkStartLines.Length; index++)
                m_lineContainsHyperlink[index] = m_hyperlinkStartLines[index]?.Count > 0;

            // Reflects the input list, not whether any line ended up holding a piece.
            m_hasHyperlink = hyperlinks.Count > 0;
        }

        public bool[] LineContainsHyperlink => m_lineContainsHyperlink;

        public int GetNearestHyperlinkLineIndex(int index)
        {
            for (int forwardIndex = index, reverseIndex = index; forwardIndex >= 0 || reverseIndex < m_lineContainsHyperlink.Length; forwardIndex--, reverseIndex++)
            {
                if (forwardIndex >= 0 && m_lineContainsHyperlink[forwardIndex])
                    return forwardIndex;
                if (reverseIndex < m_lineContainsHyperlink.Length && m_lineContainsHyperlink[reverseIndex])
                    return reverseIndex;
            }

            return -1;
        }

        public bool HasHyperlinks => m_hasHyperlink;

        public bool[] GetHyperlinkMap(int mapHeight)
        {
            var hyperlinkMap = new bool[mapHeight];
            var denseMapItemsPerReducedMapItem = (decimal)m_hyperlinkStartLines.Length / (decimal)mapHeight;

            for (var reducedIndex = 0; reducedIndex < mapHeight; reducedIndex++)
            {
                var index = (int)(reducedIndex * denseMapItemsPerReducedMapItem);
                for (;
                    index < denseMapItemsPerReducedMapItem * (reducedIndex + 1);
                    index++)
                {
                    if (index >= LineContainsHyperlink.Length || !LineContainsHyperlink[index])
                        continue;
                    hyperlinkMap[reducedIndex] = true;
                    break;
                }
            }

            return hyperlinkMap;
        }

        /// <summary>
        /// Each hyperlink's clone is placed on the line holding its start; while it runs past that
        /// line's end, the part from the line end on is taken as a new piece and placed on the
        /// following line, so every stored piece starts within one line.
        /// </summary>
        private void PopulateHyperlinkStartLines(List<Hyperlink> hyperlinks)
        {
            foreach (var hyperlink in hyperlinks)
            {
                var hyperlinkSplit = hyperlink.Clone();

                while (true)
                {
                    var lineNumber = GetLineIndexContainingContentIndex(hyperlinkSplit.ContentIndexStart);
                    AddHyperlinkToLine(hyperlinkSplit, lineNumber);

                    var contentEndIndex = GetEndContentIndexOfLine(lineNumber);
                    if (hyperlinkSplit.ContentIndexEnd <= contentEndIndex)
                        break;

                    hyperlinkSplit = hyperlinkSplit.SplitReturningSecond(contentEndIndex);
                }
            }
        }

        private void AddHyperlinkToLine(Hyperlink hyperlink, int lineIndex)
        {
            var linksOnLine = m_hyperlinkStartLines[lineIndex];
            if (linksOnLine == null)
            {
                linksOnLine = new List<Hyperlink>();
                m_hyperlinkStartLines[lineIndex] = linksOnLine;
            }
            linksOnLine.Add(hyperlink);
        }

        /// <summary>
        /// Scans back from index + maxLength to index for a space and starts the next line just
        /// after it; with no space the line is cut at exactly index + maxLength. The caller only
        /// calls this for lines longer than maxLength, so the first position read is inside the
        /// content. A space found at index + maxLength gives a line of maxLength + 1 characters.
        /// </summary>
        private int FindBestStartPositionForLineOfMaxLength(int index, int maxLength, string content)
        {
            for (var candidateLastChar = index + maxLength; candidateLastChar >= index; candidateLastChar--)
            {
                if (content[candidateLastChar] != ' ') 
                    continue;

                return candidateLastChar + 1;
            }
            return index + maxLength;
        }

        /// <summary>
        /// Line starts sit at 0 and just after every '\n'; empty content gives the single start 0,
        /// and a trailing '\n' adds an empty last line starting at the content length.
        /// </summary>
        private LinkedList<int> FindIndexesOfLinesThatStartActualLines(string content)
        {
            var lineStarts = new LinkedList<int>();
            lineStarts.AddFirst(0);

            for (var contentPosition = 0; contentPosition < content.Length; contentPosition++)
            {
                if (content[contentPosition] != '\n')
                    continue;

                lineStarts.AddLast(contentPosition + 1);
            }
            return lineStarts;
        }

        public string[] GetLines(int startLineIndex, int endLineIndex)
        {
            if (startLineIndex >= m_indexesOfLineStarts.Length)
                return new string[0];

            var lines = new string[Math.Min(endLineIndex, m_indexesOfLineStarts.Length) - startLineIndex];
            var lastLine = startLineIndex + lines.Length;

            for (var index = startLineIndex; index < lastLine; index++)
            {
                var start = m_indexesOfLineStarts[index];
                var end = index == m_indexesOfLineStarts.Length - 1 ? m_content.Length - start : m_indexesOfLineStarts[index + 1] - start;
                lines[index - startLineIndex] = m_content.Substring(start, end).TrimEnd('\n', '\r');
            }
            return lines;
        }

        public int Count => m_indexesOfLineStarts.Length;
        public int ContentLength => m_content.Length;

        public int GetStartContentIndexOfLine(int lineIndex)
        {
            return m_indexesOfLineStarts[lineIndex];
        }

        /// <summary>
        /// The end is exclusive: the next line's start, or the content length for the last line.
        /// </summary>
        public int GetEndContentIndexOfLine(int lineIndex)
        {
            if (lineIndex == m_indexesOfLineStarts.Length - 1)
                return m_content.Length;

            return m_indexesOfLineStarts[lineIndex + 1];
        }

        /// <summary>
        /// Binary search for the line whose start is at or below the index and whose end is above
        /// it; an index at or past the content end maps to the last line.
        /// </summary>
        public int GetLineIndexContainingContentIndex(int contentIndexOfStartOfFirstLine)
        {
            var lowerIndex = 0;
            var upperIndex = m_indexesOfLineStarts.Length - 1;

            if (contentIndexOfStartOfFirstLine >= m_content.Length)
                return m_indexesOfLineStarts.Length - 1;

            for (;;)
            {
                var index = lowerIndex + ((upperIndex - lowerIndex) / 2);
                var lineStartContent = m_indexesOfLineStarts[index];
                var lineEndContent = GetEndContentIndexOfLine(index);

                if (lineStartContent <= contentIndexOfStartOfFirstLine && lineEndContent > contentIndexOfStartOfFirstLine)
                    return index;

                if (lineStartContent < contentIndexOfStartOfFirstLine)
                    lowerIndex = lowerIndex == index ? upperIndex : index;
                else
                    upperIndex = index;
            }
        }

        /// <summary>
        /// A chunk holding the selection start is split there and its second part marked selected;
        /// a chunk holding the end is split there and its first part marked; chunks lying wholly
        /// inside are marked. Each new part is inserted right after its chunk, so the loop examines
        /// it next.
        /// </summary>
        private void ProcessSelection(IList<TextLineChunk> lineChunks, int selectionStartContentIndex, int selectionEndContentIndex)
        {
            for (var index = 0; index < lineChunks.Count; index++)
            {
                var lineChunk = lineChunks[index];

                if (lineChunk.Contains(selectionStartContentIndex))
                {
                    var secondLineChunk = lineChunk.SplitReturningSecond(selectionStartContentIndex);
                    secondLineChunk.IsSelected = true;
                    lineChunks.Insert(index + 1, secondLineChunk);
                }
                else if (lineChunk.Contains(selectionEndContentIndex))
                {
                    var secondLineChunk = lineChunk.SplitReturningSecond(selectionEndContentIndex);
                    lineChunks.Insert(index + 1, secondLineChunk);
                    lineChunk.IsSelected = true;
                }
                else if (lineChunk.ContentIndexStart >= selectionStartContentIndex && lineChunk.ContentIndexEnd <= selectionEndContentIndex)
                {
                    lineChunk.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// For each hyperlink the search restarts at the first chunk and skips chunks ending before
        /// the link, then splits off any text before the link, tags the link part, and splits off
        /// an untagged remainder after the link's end.
        /// </summary>
        private void ProcessHyperlinks(IList<TextLineChunk> lineChunks, List<Hyperlink> hyperlinks)
        {
            foreach (var hyperlink in hyperlinks)
            {
                var index = 0;
                while (lineChunks[index].ContentIndexEnd < hyperlink.ContentIndexStart) // Skip chunks before hyperlink
                    index++;

                var currentChunk = lineChunks[index];
                var chunkInsertIndex = index + 1;
                TextLineChunk splitChunk;

                if (hyperlink.ContentIndexStart > currentChunk.ContentIndexStart)
                {
                    splitChunk = currentChunk.SplitReturningSecond(hyperlink.ContentIndexStart);
                    lineChunks.Insert(chunkInsertIndex, splitChunk);
                    chunkInsertIndex++;
                }
                else
                    splitChunk = currentChunk;

                splitChunk.Hyperlink = hyperlink;

                if (hyperlink.ContentIndexEnd < splitChunk.ContentIndexEnd)
                {
                    var secondPart = splitChunk.SplitReturningSecond(hyperlink.ContentIndexEnd);
                    secondPart.Hyperlink = null;
                    lineChunks.Insert(chunkInsertIndex, secondPart);
                }
            }
        }

        /// <summary>
        /// The line's full text, trailing newline characters included, starts as one chunk over its
        /// content range; hyperlink cuts are made before selection cuts.
        /// </summary>
        public TextDisplayLine GetTextLineToDraw(int lineIndex, int? selectionStartContentIndex, int? selectionEndContentIndex)
        {
            var startContentIndex = m_indexesOfLineStarts[lineIndex];
            List<TextLineChunk> lineChunks;
            var endContentIndex = GetEndContentIndexOfLine(lineIndex);

            var lineContent = m_content.Substring(startContentIndex, endContentIndex - startContentIndex);

            lineChunks = new List<TextLineChunk> { new TextLineChunk(lineContent, startContentIndex, endContentIndex) };
            var hyperlinks = m_hyperlinkStartLines[lineIndex];
            if (hyperlinks != null)
                ProcessHyperlinks(lineChunks, hyperlinks);

            // Equal start and end mean an empty selection, so nothing is marked.
            if (selectionStartContentIndex.HasValue && selectionStartContentIndex != selectionEndContentIndex)
                ProcessSelection(lineChunks, selectionStartContentIndex.Value, selectionEndContentIndex.Value);

            return new TextDisplayLine(lineChunks);
        }

        /// <summary>
        /// Strips every '\r' and turns each '\n' into ",\r\n", so each copied line but the last
        /// ends with a comma. Example: "a\r\nb" gives "a,\r\nb".
        /// </summary>
        public string GetText(int contentIndexStart, int contentIndexEnd)
        {
            return m_content.Substring(contentIndexStart, contentIndexEnd - contentIndexStart).Replace("\r", string.Empty).Replace("\n", ",\r\n");
        }

        public Hyperlink GetHyperlinkContainingContentIndex(int contentIndex)
        {
            // Negative indexes return null before the line search.
            if (contentIndex < 0)
                return null;

            // Only pieces stored on the line holding the index are checked, and the per-line piece
            // is returned rather than the hyperlink as first given.
            var lineIndex = GetLineIndexContainingContentIndex(contentIndex);
            var linksOnLine = m_hyperlinkStartLines[lineIndex];
            if (linksOnLine != null)
            {
                foreach (var hyperlink in linksOnLine)
                {
                    if (hyperlink.Contains(contentIndex))
                        return hyperlink;
                }
            }

            return null;
        }
    }
}
