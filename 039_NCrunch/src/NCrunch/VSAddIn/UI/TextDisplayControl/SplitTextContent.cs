/*
 * Breaks a text into display lines, first at each '\n' and then by wrapping any line longer than a
 * character limit. It keeps the start offset of every line in a sorted array, so offsets and line
 * numbers can be converted both ways. Hyperlinks given as offset ranges are cut at line ends and
 * filed per line, so hit-testing and drawing only look at the links of one line. For drawing,
 * GetTextLineToDraw turns one line into chunks: link boundaries split it first, then selection
 * boundaries, so each chunk carries both a link and a selected flag. All state is set in the
 * constructor, so new text or a new width needs a new instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NCrunch.VSAddIn.UI.TextDisplayControl
{
    public class SplitTextContent
    {
        /// <summary>
        /// Sorted start offsets of every display line. Line i covers offsets from entry i up to
        /// entry i+1, or up to the content length for the last entry. A line's range includes its
        /// trailing newline characters.
        /// </summary>
        private readonly int[] contentIndexesStartingNewLines;
        /// <summary>
        /// Links of each line, parallel to the line array; entries stay null for lines without
        /// links.
        /// </summary>
        private readonly IList<Hyperlink>[] hyperlinksPerLine;
        private string content;

        public SplitTextContent(string content, int maxLineLength, IList<Hyperlink> hyperlinks)
        {
            // Starts with one line per '\n'-terminated run; the loop below may insert further
            // starts.
            var lines = GetLineStarts(content);

            // A wrap point is inserted right after the current node, so the next iteration visits
            // the remainder and wraps it again if it is still too long. Example with limit 5 and
            // "aaa bbb ccc": the starts become 0, 4 and 8, giving "aaa ", "bbb " and "ccc".
            for (var node = lines.First; node != null; node = node.Next)
            {
                var start = node.Value;
                var size = (node.Next == null ? content.Length : node.Next.Value) - start;
                if (size > maxLineLength)
                {
                    var breakPoint = GetBreakPoint(start, maxLineLength, content);
                    lines.AddAfter(node, breakPoint);
                }
            }

            // The linked list only serves the insertions above; the lookups below need indexed
            // access.
            contentIndexesStartingNewLines = lines.ToArray();
            hyperlinksPerLine = new IList<Hyperlink>[contentIndexesStartingNewLines.Length];
            this.content = content;

            // Runs last because it uses the line lookups, which need the line array and content
            // assigned above.
            partitionHyperlinksAcrossLines(hyperlinks);
        }

        /// <summary>
        /// Files each link under every line it touches. The part on the starting line is added; if
        /// the link ends past that line, the remainder returned by SplitReturningSecond at the line
        /// end goes round the loop again and lands on the following line.
        /// </summary>
        private void partitionHyperlinksAcrossLines(IList<Hyperlink> links)
        {
            foreach (var link in links)
            {
                var link2 = link;
                while (true)
                {
                    var lineIndex = GetLineIndexContainingContentIndex(link2.ContentIndexStart);
                    associateHyperlinkWithLine(link2, lineIndex);
                    var endOfCurrentLine = GetEndContentIndexOfLine(lineIndex);
                    if (link2.ContentIndexEnd <= endOfCurrentLine)
                    {
                        break;
                    }
                    link2 = link2.SplitReturningSecond(endOfCurrentLine);
                }
            }
        }

        private void associateHyperlinkWithLine(Hyperlink link, int lineIndex)
        {
            var links = hyperlinksPerLine[lineIndex];

            if (links == null)
            {
                links = new List<Hyperlink>();
                hyperlinksPerLine[lineIndex] = links;
            }

            links.Add(link);
        }

        /// <summary>
        /// Scans backward from start+limit to start for a space and breaks just after it, so the
        /// space stays at the end of the earlier line. With no space it cuts at exactly the limit.
        /// It is only called when the line is longer than the limit, so index start+limit lies
        /// inside the content.
        /// </summary>
        private int GetBreakPoint(int start, int maxLineLength, string content)
        {
            for (var i = start + maxLineLength; i >= start; i--)
            {
                if (content[i] == ' ')
                {
                    return i + 1;
                }
            }

            return start + maxLineLength;
        }

        /// <summary>
        /// Offset 0 always starts a line, plus the offset after each '\n'. Text ending in '\n'
        /// therefore gets a final empty line starting at its length. A lone '\r' starts no line.
        /// </summary>
        private LinkedList<int> GetLineStarts(string content)
        {
            var linkedList = new LinkedList<int>();
            linkedList.AddFirst(0);

            for (var i = 0; i < content.Length; i++)
            {
                var character = content[i];
                if (character == '\n')
                {
                    linkedList.AddLast(i + 1);
                }
            }
            return linkedList;
        }

        /// <summary>
        /// Returns the lines from startLineIndex up to but excluding endLineIndex, clipped to the
        /// line count, with trailing '\n' and '\r' removed. A start past the last line gives an
        /// empty array. Example: with 3 lines, GetLines(2, 5) returns one string.
        /// </summary>
        public string[] GetLines(int startLineIndex, int endLineIndex)
        {
            if (startLineIndex >= contentIndexesStartingNewLines.Length)
            {
                return new string[0];
            }

            string[] strings = new string[Math.Min(endLineIndex, contentIndexesStartingNewLines.Length) - startLineIndex];
            var end = startLineIndex + strings.Length;

            for (var i = startLineIndex; i < end; i++)
            {
                var start = contentIndexesStartingNewLines[i];
                var size = i == (contentIndexesStartingNewLines.Length - 1) ?
                    content.Length - start :
                    contentIndexesStartingNewLines[i + 1] - start;
                strings[i - startLineIndex] = content.Substring(start, size).TrimEnd('\n', '\r');
            }

            return strings;
        }

        public int Count
        {
            get { return contentIndexesStartingNewLines.Length; }
        }

        public int ContentLength
        {
            get { return content.Length; }
        }

        public int GetStartContentIndexOfLine(int lineIndex)
        {
            return contentIndexesStartingNewLines[lineIndex];
        }

        /// <summary>
        /// Exclusive end offset: the next line's start, or the content length for the last line.
        /// </summary>
        public int GetEndContentIndexOfLine(int lineIndex)
        {
            if (lineIndex == (contentIndexesStartingNewLines.Length - 1))
            {
                return content.Length;
            }

            return contentIndexesStartingNewLines[lineIndex + 1];
        }

        /// <summary>
        /// Binary search over the line starts for the line whose range holds the offset. Offsets at
        /// or past the content length map to the last line, and empty ranges never match.
        /// </summary>
        public int GetLineIndexContainingContentIndex(int contentIndexOfStartOfFirstLine)
        {
            var currentMin = 0;
            var currentMax = contentIndexesStartingNewLines.Length - 1;

            if (contentIndexOfStartOfFirstLine >= content.Length)
            {
                return contentIndexesStartingNewLines.Length - 1;
            }

            while (true)
            {
                var midpoint = currentMin + (currentMax - currentMin)/2;
                var startOfLine = contentIndexesStartingNewLines[midpoint];
                var endOfLine = GetEndContentIndexOfLine(midpoint);

                if ((startOfLine <= contentIndexOfStartOfFirstLine) && (endOfLine > contentIndexOfStartOfFirstLine))
                {
                    return midpoint;
                }
                
                if (startOfLine < contentIndexOfStartOfFirstLine)
                {
                    // When only two candidates remain, the midpoint equals currentMin, so setting
                    // currentMin to it would repeat forever; it jumps to currentMax instead.
                    // Example with starts 0, 4, 8, length 11 and offset 9: midpoint 1 misses and
                    // currentMin becomes 1. The midpoint is 1 again, so currentMin jumps to 2,
                    // which matches.
                    if (currentMin == midpoint)
                    {
                        currentMin = currentMax;
                    }
                    else
                    {
                        currentMin = midpoint;
                    }
                }
                else
                {
                    currentMax = midpoint;
                }
            }
        }

        /// <summary>
        /// The chunk holding the selection start is split there and its tail selected. The chunk
        /// holding the selection end is split there and its head selected. Chunks lying wholly
        /// between are selected. An inserted tail is visited on the next pass, so a selection that
        /// starts and ends inside one chunk splits it twice.
        /// </summary>
        private void setHighlights(IList<TextLineChunk> chunks, int contentStart, int contentEnd)
        {
            for (var i = 0; i < chunks.Count; i++)
            {
                var chunk = chunks[i];

                if (chunk.Contains(contentStart))
                {
                    var secondPart = chunk.SplitReturningSecond(contentStart);
                    secondPart.IsSelected = true;
                    chunks.Insert(i + 1, secondPart);
                    continue;
                }
                
                if (chunk.Contains(contentEnd))
                {
                    var secondPart = chunk.SplitReturningSecond(contentEnd);
                    chunks.Insert(i + 1, secondPart);
                    chunk.IsSelected = true;
                    continue;
                }

                if ((chunk.ContentIndexStart >= contentStart) && (chunk.ContentIndexEnd <= contentEnd))
                {
                    chunk.IsSelected = true;
                    continue;
                }
            }
        }

        /// <summary>
        /// For each link, finds the first chunk ending at or after the link start and splits off
        /// the part before the link if there is one. It then tags the linked part and splits off
        /// and untags any part after the link end, so chunk boundaries match link boundaries. The
        /// search restarts at the first chunk for every link.
        /// </summary>
        private void setLinks(IList<TextLineChunk> chunks, IList<Hyperlink> links)
        {
            foreach (var link in links)
            {
                var chunkIndex = 0;
                while (chunks[chunkIndex].ContentIndexEnd < link.ContentIndexStart)
                {
                    chunkIndex++;
                }

                var chunk = chunks[chunkIndex];

                var insertIndex = chunkIndex + 1;
                TextLineChunk linkedChunk;
                if (link.ContentIndexStart > chunk.ContentIndexStart)
                {
                    linkedChunk = chunk.SplitReturningSecond(link.ContentIndexStart);
                    chunks.Insert(insertIndex, linkedChunk);
                    insertIndex++;
                }
                else
                {
                    linkedChunk = chunk;
                }

                linkedChunk.Hyperlink = link;

                if (link.ContentIndexEnd < linkedChunk.ContentIndexEnd)
                {
                    var nonLinkedChunk = linkedChunk.SplitReturningSecond(link.ContentIndexEnd);
                    nonLinkedChunk.Hyperlink = null;
                    chunks.Insert(insertIndex, nonLinkedChunk);
                }
            }
        }

        /// <summary>
        /// Starts from one chunk for the whole line, applies link splits, then selection splits.
        /// Selection is applied only when both ends are set and differ, so a press without a drag
        /// highlights nothing.
        /// </summary>
        public TextDisplayLine GetTextLineToDraw(int lineIndex, int? selectionStartContentIndex, int? selectionEndContentIndex)
        {
            var startContentIndex = contentIndexesStartingNewLines[lineIndex];
            var endContentIndex = GetEndContentIndexOfLine(lineIndex);
            var lineText = content.Substring(startContentIndex, endContentIndex - startContentIndex);

            List<TextLineChunk> chunks = new List<TextLineChunk> {new TextLineChunk(lineText, startContentIndex, endContentIndex)};

            var links = hyperlinksPerLine[lineIndex];

            if (links != null)
            {
                setLinks(chunks, links);
            }

            if ((selectionStartContentIndex != selectionEndContentIndex) && (selectionStartContentIndex != null) && (selectionEndContentIndex != null))
            {
                setHighlights(chunks, selectionStartContentIndex.Value, selectionEndContentIndex.Value);
            }

            return new TextDisplayLine(chunks);
        }

        /// <summary>
        /// Removes Environment.NewLine sequences from the range (a lone '\n' stays) and doubles
        /// every backslash.
        /// </summary>
        public string GetText(int contentIndexStart, int contentIndexEnd)
        {
            var text = content.Substring(contentIndexStart, contentIndexEnd - contentIndexStart);
            return text
                .Replace(Environment.NewLine, string.Empty)
                .Replace(@"\", @"\\");
        }

        /// <summary>
        /// Finds the offset's line, then checks only that line's links. Links spanning lines were
        /// split per line, so the part on that line is what comes back. Returns null when no link
        /// holds the offset.
        /// </summary>
        public Hyperlink GetHyperlinkContainingContentIndex(int contentIndex)
        {
            var lineIndex = GetLineIndexContainingContentIndex(contentIndex);
            var linksInLine = hyperlinksPerLine[lineIndex];
            if (linksInLine != null)
            {
                foreach (var link in linksInLine)
                {
                    if (link.Contains(contentIndex))
                    {
                        return link;
                    }
                }
            }

            return null;
        }
    }
}
