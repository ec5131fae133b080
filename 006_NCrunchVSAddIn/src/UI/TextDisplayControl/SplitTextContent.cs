/*
 * Splits a block of text into display lines and answers drawing, lookup and hyperlink queries over
 * them. The constructor records the start offset of each line at every '\n', then wraps any line
 * longer than maxLineLength, preferring to break after a space, and stores the offsets in one
 * ascending array that the other methods read. Hyperlinks are cut at line boundaries and filed per
 * line, and the per-line flags, the scaled map and the nearest-link search all come from that
 * filing. When a line is drawn, its text becomes chunks split first at hyperlink edges and then at
 * the selection bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.UI;
using nCrunch.Common.Logging;

namespace nCrunch.VSAddIn.UI.TextDisplayControl
{
    public class SplitTextContent
    {
        /// <summary>
        /// Start offset in _content of each display line, strictly ascending from 0; a line runs to
        /// the next entry, or to the end of the content for the last one, and includes its '\n'.
        /// </summary>
        private readonly int[] _lineIndexesInContent;
        /// <summary>
        /// Parallel to _lineIndexesInContent; an entry stays null until indexHyperlinks files at
        /// least one hyperlink piece on that line.
        /// </summary>
        private readonly List<Hyperlink>[] _hyperlinksByLineIndex;
        private readonly string _content;

        /// <summary>
        /// Parallel to the line array; true where the line holds at least one hyperlink piece.
        /// </summary>
        public bool[] LineContainsHyperlink { get; }

        public SplitTextContent(string content, int maxLineLength, List<Hyperlink> hyperlinks)
        {
            // A very short limit would leave almost no room to wrap, so the object is left with no
            // lines and no content instead.
            if (maxLineLength < 5)
            {
                Logger.LogLine(LogVerbosity.Error, "TextDisplay: Unable to set text content because maxLineLength is too low (maxLineLength)");
                _content = string.Empty;
                _lineIndexesInContent = new int[0];
                _hyperlinksByLineIndex = new List<Hyperlink>[0];
                return;
            }

            var fullLines = splitTextIntoFullLines(content);

            // AddAfter puts the wrapped remainder straight after the current node, so the next
            // pass checks that remainder and keeps wrapping it until every piece fits.
            for (var node = fullLines.First; node != null; node = node.Next)
            {
                var lineIndex = node.Value;
                var nextLineIndex = node.Next?.Value ?? content.Length;

                // The length counts the line's '\n', so a newline character can itself push a line
                // over the limit.
                var lineLength = nextLineIndex - lineIndex;

                if (lineLength > maxLineLength)
                {
                    // lineLength > maxLineLength guarantees lineIndex + maxLineLength is still
                    // inside content, so identifyExcessStart can index it.
                    var excessStart = identifyExcessStart(lineIndex, maxLineLength, content);
                    fullLines.AddAfter(node, excessStart);
                }
            }

            _lineIndexesInContent = fullLines.ToArray();
            _hyperlinksByLineIndex = new List<Hyperlink>[_lineIndexesInContent.Length];

            _content = content;

            // Needs _content and _lineIndexesInContent already set, because the lookups it uses
            // read both.
            indexHyperlinks(hyperlinks);

            LineContainsHyperlink = new bool[_hyperlinksByLineIndex.Length];

            for (var i = 0; i < _hyperlinksByLineIndex.Length; i++)
            {
                // Lines without hyperlinks still hold null, hence the null-conditional check.
                LineContainsHyperlink[i] = _hyperlinksByLineIndex[i]?.Any() == true;
            }

            HasHyperlinks = hyperlinks.Any();
        }

        public int GetNearestHyperlinkLineIndex(int index)
        {
            for (var i = index; i >= 0 || index < LineContainsHyperlink.Length; i--, index++)
            {
                if (i >= 0 && LineContainsHyperlink[i])
                {
                    return i;
                }

                if (index < LineContainsHyperlink.Length 
                    && LineContainsHyperlink[index])
                {
                    return index;
                }
            }

            return -1;
        }

        public bool HasHyperlinks { get;  }

        /// <summary>
        /// Scales the per-line flags to mapHeight cells, where each cell is true if any line it
        /// covers has a hyperlink. mapHeight must be positive, since zero makes the decimal
        /// division throw.
        /// </summary>
        public bool[] GetHyperlinkMap(int mapHeight)
        {
            var result = new bool[mapHeight];

            var linesPerHeightUnit = _hyperlinksByLineIndex.Length / (decimal)mapHeight;

            for (var i = 0; i < mapHeight; i++)
            {
                for (var j = (int)(i * linesPerHeightUnit); j < linesPerHeightUnit * (i + 1); j++)
                {
                    if (j < LineContainsHyperlink.Length 
                        && LineContainsHyperlink[j])
                    {
                        result[i] = true;
                        break;
                    }
                }
            }

            return result;
        }

        private void indexHyperlinks(List<Hyperlink> hyperlinks)
        {
            foreach (var originalHyperlink in hyperlinks)
            {
                // Each hyperlink is copied, and the copy is what gets split and stored per line.
                var hyperlink = originalHyperlink.Clone();

                while (true)
                {
                    var lineIndex = GetLineIndexContainingContentIndex(hyperlink.ContentIndexStart);

                    if (lineIndex >= 0)
                    {
                        addHyperlinkToIndexForLine(hyperlink, lineIndex);

                        var lineEndIndex = GetEndContentIndexOfLine(lineIndex);

                        // A hyperlink that runs past the end of the line is cut at that end, and
                        // the loop files the rest on the following line.
                        if (hyperlink.ContentIndexEnd <= lineEndIndex)
                        {
                            break;
                        }

                        hyperlink = hyperlink.SplitReturningSecond(lineEndIndex);
                    }
                }
            }
        }

        private void addHyperlinkToIndexForLine(Hyperlink hyperlink, int lineIndex)
        {
            var existingHyperlinksForLine = _hyperlinksByLineIndex[lineIndex];

            if (existingHyperlinksForLine == null)
            {
                existingHyperlinksForLine = new List<Hyperlink>();
                _hyperlinksByLineIndex[lineIndex] = existingHyperlinksForLine;
            }

            existingHyperlinksForLine.Add(hyperlink);
        }

        private int identifyExcessStart(int lineIndex, int maxLineLength, string content)
        {
            // Scans back from the limit for a space and breaks just after it; the space stays on
            // the earlier line, which can then hold maxLineLength + 1 characters. Without a space
            // the line is cut hard at maxLineLength.
            for (var n = lineIndex + maxLineLength; n >= lineIndex; n--)
            {
                if (content[n] == ' ')
                {
                    return n + 1;
                }
            }

            return lineIndex + maxLineLength;
        }

        private LinkedList<int> splitTextIntoFullLines(string content)
        {
            var lines = new LinkedList<int>();
            // The first line always starts at 0, so even empty content gives one line.
            lines.AddFirst(0);

            for (var i = 0; i < content.Length; i++)
            {
                if (content[i] == '\n')
                {
                    // A trailing '\n' adds a last, empty line that starts at content.Length.
                    lines.AddLast(i + 1);
                }
            }

            return lines;
        }

        /// <summary>
        /// Returns the text of lines in [startLineIndex, endLineIndex), with endLineIndex clamped
        /// to Count, and without trailing '\r' or '\n'.
        /// </summary>
        public string[] GetLines(int startLineIndex, int endLineIndex)
        {
            if (startLineIndex >= _lineIndexesInContent.Length)
            {
                return new string[0];
            }

            var arrayLength = Math.Min(endLineIndex, _lineIndexesInContent.Length) - startLineIndex;
            var result = new string[arrayLength];
            var exclusiveEndIndex = startLineIndex + arrayLength;

            for (var i = startLineIndex; i < exclusiveEndIndex; i++)
            {
                var lineStartIndex = _lineIndexesInContent[i];

                int lineLength;

                if (i == _lineIndexesInContent.Length - 1)
                {
                    lineLength = _content.Length - lineStartIndex;
                }
                else
                {
                    lineLength = _lineIndexesInContent[i + 1] - lineStartIndex;
                }

                result[i - startLineIndex] = _content.Substring(lineStartIndex, lineLength).TrimEnd('\n', '\r');
            }

            return result;

        }

        public int Count => _lineIndexesInContent.Length;

        public int ContentLength => _content.Length;

        /// <summary>
        /// Out-of-range line indexes give 0 rather than throwing.
        /// </summary>
        public int GetStartContentIndexOfLine(int lineIndex)
        {
            if (lineIndex >= _lineIndexesInContent.Length)
            {
                return 0;
            }

            return _lineIndexesInContent[lineIndex];
        }

        /// <summary>
        /// Exclusive end: the next line's start, or the content length for the last line.
        /// </summary>
        public int GetEndContentIndexOfLine(int lineIndex)
        {
            if (lineIndex == _lineIndexesInContent.Length - 1)
            {
                return _content.Length;
            }

            return _lineIndexesInContent[lineIndex + 1];
        }

        /// <summary>
        /// Binary search over the ascending start offsets. Example: starts [0, 5, 9], length 12,
        /// target 10: pivot 1 (5..9) misses, so min becomes 1; pivot is 1 again, so min jumps to
        /// max 2; pivot 2 (9..12) contains 10. Offsets at or past the end map to the last line.
        /// </summary>
        public int GetLineIndexContainingContentIndex(int contentIndexOfStartOfFirstLine)
        {
            var min = 0;
            var max = _lineIndexesInContent.Length - 1;

            if (contentIndexOfStartOfFirstLine >= _content.Length)
            {
                return _lineIndexesInContent.Length - 1;
            }

            while (true)
            {
                var pivot = min + (max - min) / 2;

                var lineStart = _lineIndexesInContent[pivot];
                var lineEnd = GetEndContentIndexOfLine(pivot);

                if (lineStart <= contentIndexOfStartOfFirstLine 
                    && lineEnd > contentIndexOfStartOfFirstLine)
                {
                    return pivot;
                }

                if (lineStart < contentIndexOfStartOfFirstLine)
                {
                    // When max is min + 1 the pivot equals min, so moving min to pivot would
                    // repeat forever; jumping to max ends the search.
                    if (min == pivot)
                    {
                        min = max;
                    }
                    else
                    {
                        min = pivot;
                    }
                }
                else
                {
                    max = pivot;
                }
            }
        }

        /// <summary>
        /// When a chunk holds the selection start, its returned second part is flagged selected and
        /// inserted next, so the following pass examines that part and can split it again at the
        /// selection end. Chunks lying wholly inside the selection are flagged as they are.
        /// </summary>
        private void splitTextLineChunksForSelection(IList<TextLineChunk> chunks, int selectionStartContentIndex, int selectionEndContentIndex)
        {
            for (var i = 0; i < chunks.Count; i++)
            {
                var originalChunk = chunks[i];

                if (originalChunk.Contains(selectionStartContentIndex))
                {
                    var newChunk = originalChunk.SplitReturningSecond(selectionStartContentIndex);
                    newChunk.IsSelected = true;
                    chunks.Insert(i + 1, newChunk);
                }
                else if (originalChunk.Contains(selectionEndContentIndex))
                {
                    var newChunk = originalChunk.SplitReturningSecond(selectionEndContentIndex);
                    chunks.Insert(i + 1, newChunk);
                    originalChunk.IsSelected = true;
                }
                else if (originalChunk.ContentIndexStart >= selectionStartContentIndex
                         && originalChunk.ContentIndexEnd <= selectionEndContentIndex)
                {
                    originalChunk.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// For each hyperlink the scan restarts at the first chunk and skips chunks ending before
        /// the link starts; the chunk reached is split at the link start and end, so the link gets
        /// a chunk of its own and any text after it goes back to having no hyperlink.
        /// </summary>
        private void addHyperlinkChunks(IList<TextLineChunk> chunks, List<Hyperlink> hyperlinksForLine)
        {
            foreach (var hyperlink in hyperlinksForLine)
            {
                var currentChunkIndex = 0;
                while (chunks[currentChunkIndex].ContentIndexEnd < hyperlink.ContentIndexStart)
                {
                    currentChunkIndex++;
                }

                var originalChunk = chunks[currentChunkIndex];
                var nextNewChunkIndex = currentChunkIndex + 1;

                TextLineChunk hyperlinkChunk;

                if (hyperlink.ContentIndexStart > originalChunk.ContentIndexStart)
                {
                    hyperlinkChunk = originalChunk.SplitReturningSecond(hyperlink.ContentIndexStart);
                    chunks.Insert(nextNewChunkIndex, hyperlinkChunk);
                    nextNewChunkIndex++;
                }
                else
                {
                    hyperlinkChunk = originalChunk;
                }

                hyperlinkChunk.Hyperlink = hyperlink;

                if (hyperlink.ContentIndexEnd < hyperlinkChunk.ContentIndexEnd)
                {
                    var remainingChunk = hyperlinkChunk.SplitReturningSecond(hyperlink.ContentIndexEnd);
                    remainingChunk.Hyperlink = null;
                    chunks.Insert(nextNewChunkIndex, remainingChunk);
                }
            }
        }

        /// <summary>
        /// Builds one chunk for the whole line, newline included, then splits it at hyperlink edges
        /// and then at the selection bounds. Selection is applied only when a start is given and
        /// differs from the end.
        /// </summary>
        public TextDisplayLine GetTextLineToDraw(int lineIndex, int? selectionStartContentIndex, int? selectionEndContentIndex)
        {
            var startIndex = _lineIndexesInContent[lineIndex];
            var endIndex = GetEndContentIndexOfLine(lineIndex);
            var chunkContent = _content.Substring(startIndex, endIndex - startIndex);

            var chunks = new List<TextLineChunk>
            {
                new TextLineChunk(chunkContent, startIndex, endIndex)
            };

            var hyperlinksForLine = _hyperlinksByLineIndex[lineIndex];

            if (hyperlinksForLine != null)
            {
                addHyperlinkChunks(chunks, hyperlinksForLine);
            }

            if (selectionStartContentIndex.HasValue && selectionStartContentIndex != selectionEndContentIndex)
            {
                splitTextLineChunksForSelection(chunks, selectionStartContentIndex.Value, selectionEndContentIndex.Value);
            }

            return new TextDisplayLine(chunks);
        }

        /// <summary>
        /// Removes every '\r' and then expands each '\n' to "\r\n", so "a\r\nb\n" becomes
        /// "a\r\nb\r\n".
        /// </summary>
        public string GetText(int contentIndexStart, int contentIndexEnd)
        {
            return _content
                .Substring(contentIndexStart, contentIndexEnd - contentIndexStart)
                .Replace("\r", "")
                .Replace("\n", "\r\n");
        }

        /// <summary>
        /// Returns the per-line hyperlink piece stored for the line holding contentIndex, or null
        /// outside the content or when no stored piece contains it.
        /// </summary>
        public Hyperlink GetHyperlinkContainingContentIndex(int contentIndex)
        {
            if (contentIndex < 0
                || contentIndex >= _content.Length)
            {
                return null;
            }

            var lineIndex = GetLineIndexContainingContentIndex(contentIndex);

            if (lineIndex < 0)
            {
                return null;
            }

            var hyperlinksInLine = _hyperlinksByLineIndex[lineIndex];

            if (hyperlinksInLine == null)
            {
                return null;
            }

            foreach (var hyperlink in hyperlinksInLine)
            {
                if (hyperlink.Contains(contentIndex))
                {
                    return hyperlink;
                }
            }

            return null;
        }
    }
}
