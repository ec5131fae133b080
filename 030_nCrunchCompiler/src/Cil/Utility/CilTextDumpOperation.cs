/*
 * Produces an indented hex dump of a byte array annotated with labeled ranges. Callers declare
 * ranges and then call DumpData. DumpData sorts the ranges by start, nests each one inside the
 * nearest earlier range that covers its start, and prints the tree under a root spanning the whole
 * array. Bytes that no child covers are shown as bracketed undeclared data. A range that runs past
 * the array end is reported as corrupt and cut back to its parent's end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using nCrunch.Common;

namespace nCrunch.Compiler.Cil.Utility
{
    public class CilTextDumpOperation
    {
        /// <summary>
        /// One declared range and, after nesting, its children in ascending start order.
        /// </summary>
        private class TextDumpRange
        {
            public TextDumpRange(uint startFileOffset, uint endFileOffset, string label, bool hasLongName, bool isCorrupt = false)
            {
                StartFileOffset = startFileOffset;
                EndFileOffset = endFileOffset;
                // NUL characters are stripped so they don't end up in the text output.
                Label = label.Replace("\0", "");
                ChildRanges = new List<TextDumpRange>();
                HasLongName = hasLongName;
                IsCorrupt = isCorrupt;
            }

            public string Label { get; private set; }
            public uint StartFileOffset;
            public uint EndFileOffset;
            public List<TextDumpRange> ChildRanges { get; private set; }
            public TextDumpRange Parent { get; set; }
            public bool HasLongName { get; set; }
            public bool IsCorrupt { get; private set; }

            private uint? _longestChildLabel;
            /// <summary>
            /// Computed on first read and then cached; children flagged HasLongName are ignored, so
            /// one long label doesn't push every sibling's hex column far to the right.
            /// </summary>
            public uint LongestChildLabel
            {
                get
                {
                    if (!_longestChildLabel.HasValue)
                    {
                        _longestChildLabel = 0;
                        foreach (var child in ChildRanges)
                            if (!child.HasLongName && child.Label.Length > _longestChildLabel.Value)
                                _longestChildLabel = (uint)child.Label.Length;
                    }
                    
                    return _longestChildLabel.Value;
                }
            }

            public override string ToString()
            {
                return StartFileOffset + " - " + EndFileOffset + " " + Label;
            }
        }

        private readonly List<TextDumpRange> _ranges;
        private readonly byte[] _data;

        public CilTextDumpOperation(byte[] data)
        {
            _ranges = new List<TextDumpRange>();
            _data = data;
        }

        public void DeclareDataRange(uint startFileOffset, uint length, string label, bool hasLongName = false)
        {
            var endFileOffset = startFileOffset + length;
            // A range is marked corrupt when its end lies past the data.
            _ranges.Add(new TextDumpRange(startFileOffset, startFileOffset + length, label, hasLongName, endFileOffset > _data.Length));
        }

        public void DeclareDataRange(CilAddress address, uint length, string label, bool hasLongName = false)
        {
            var endFileOffset = address.Offset + length;
            _ranges.Add(new TextDumpRange(address.Offset, endFileOffset, label, hasLongName, endFileOffset > _data.Length));
        }

        /// <summary>
        /// Declares the whole record, then returns a CilDumpingCursor bound to this operation at
        /// the record's start, for declaring what lies inside it.
        /// </summary>
        public CilDumpingCursor DeclareRecord(CilAddress address, uint length, string label)
        {
            DeclareDataRange(address, length, label);
            return new CilDumpingCursor(this, address);
        }

        public void DumpData(StringBuilder output)
        {
            if (_ranges.Count == 0)
                throw new Exception("No ranges declared");

            // Sorting first puts each enclosing range before the ranges inside it, which
            // buildRangeHierarchy relies on.
            _ranges.Sort(sortRanges);

            var rootRange = buildRangeHierarchy();
            dumpRange(rootRange, output, 0);
        }

        private void dumpRange(TextDumpRange range, StringBuilder output, int indent = 0)
        {
            const int maxRecursion = 1000;
            // Indent grows by 2 per level, so nesting deeper than about 500 levels is cut off.
            if (indent > maxRecursion)
                return;

            var indentation = " ".Duplicate(indent);

            // cursor marks the end of what has been printed so far; any gap before a child is
            // shown as undeclared data.
            var cursor = range.StartFileOffset;

            foreach (var child in range.ChildRanges)
            {
                if (child.StartFileOffset > cursor)
                    writeUndeclaredData(output, cursor, child.StartFileOffset, indentation);

                if (child.IsCorrupt)
                {
                    output.AppendLine(indentation + "!!! CORRUPT RANGE ENDS AT 0x" + child.EndFileOffset.ToString("X") + " !!!");
                    // Clamping the end keeps the hex dump and the cursor within the parent.
                    child.EndFileOffset = range.EndFileOffset;
                }

                if (child.ChildRanges.Count > 0)
                {
                    output.AppendLine(indentation + "0x" + child.StartFileOffset.ToString("X") + ": " + child.Label + " {");
                    dumpRange(child, output, indent + 2);
                    output.AppendLine(indentation + "}");
                }
                else
                {
                    output.Append(indentation + "0x" + child.StartFileOffset.ToString("X") + ": " + child.Label + "   ");
                    // Pads each leaf label to the longest sibling label so the hex columns line
                    // up.
                    var extraIndentation = " ".Duplicate(((int) range.LongestChildLabel) - child.Label.Length);
                    writeHexSet(output, child.StartFileOffset, child.EndFileOffset, extraIndentation, indentation + "  ", child.HasLongName);
                    output.AppendLine();
                }

                cursor = child.EndFileOffset;
            }

            if (cursor < range.EndFileOffset)
                writeUndeclaredData(output, cursor, range.EndFileOffset, indentation);
        }

        private void writeUndeclaredData(StringBuilder output, uint start, uint end, string indentation)
        {
            output.Append(indentation + "0x" + start.ToString("X") + ": [");
            writeHexSet(output, start, end, String.Empty, indentation, false);
            output.AppendLine("]");
        }

        private void writeHexSet(StringBuilder output, uint start, uint end, string indentation, string newLineIndentation, bool forceNewLine)
        {
            var length = end - start;

            if (length == 0)
                return;

            // Long runs become a braced block of 32-byte lines. lineCount is one too many when the
            // length is a multiple of 32, and the lineLength check skips that empty line; e.g. 64
            // bytes gives a count of 3 but prints 2 lines.
            if (length > 32 || forceNewLine)
            {
                output.AppendLine("{[");
                var lineCount = length/32 + 1;
                for (var i = 0; i < lineCount; i++)
                {
                    var lineStart = (uint)(start + i * 32);
                    var lineEnd = Math.Min(lineStart + 32, end);
                    var lineLength = lineEnd - lineStart;
                    if (lineLength > 0)
                    {
                        writeHexSet(output, lineStart, lineEnd, newLineIndentation, null, false);
                        output.AppendLine();
                    }
                }
                output.AppendLine(newLineIndentation + "]}");
                return;
            }

            output.Append(indentation);
            output.Append("<");
            for (var c = start; c < end; c++)
            {
                output.Append(getHex(_data[c]));
                if (c < (end - 1))
                {
                    if ((c - start)%4 == 3)
                        output.Append("  ");
                    else
                        output.Append(".");
                }
            }
            output.Append(">");
        }

        private string getHex(byte b)
        {
            // Pads to two uppercase hex digits.
            var value = b.ToString("X");
            if (value.Length == 1)
                return "0" + value;
            return value;
        }

        private TextDumpRange buildRangeHierarchy()
        {         
            // Walks backwards so each range is tested only against earlier ones, and the nearest
            // earlier range covering its start becomes its parent. Example: for sorted A(0,16),
            // B(0,4), C(4,8), C skips B because B's end of 4 doesn't exceed 4, so C joins A; then
            // B joins A at the front, giving A the children B then C.
            for (var rangeIndex = _ranges.Count - 1; rangeIndex >= 0; rangeIndex--)
            {
                var testRange = _ranges[rangeIndex];
                for (var parentIndex = rangeIndex - 1; parentIndex >= 0; parentIndex--)
                {
                    var testParent = _ranges[parentIndex];
                    if (testParent.StartFileOffset <= testRange.StartFileOffset && testParent.EndFileOffset > testRange.StartFileOffset)
                    {
                        // Inserting at the front keeps children in ascending order, because later
                        // ranges are placed first; the child then leaves the top-level list.
                        testParent.ChildRanges.Insert(0, testRange);
                        testRange.Parent = testParent;
                        _ranges.RemoveAt(rangeIndex);
                        break;
                    }
                }
            }

            // Any range left without a parent becomes a child of a root spanning all the data.
            var rootRange = new TextDumpRange(0, (uint)_data.Length, "Root", false);
            rootRange.ChildRanges.AddRange(_ranges);
            return rootRange;
        }

        private int sortRanges(TextDumpRange x, TextDumpRange y)
        {
            // Equal starts put the longer range first; e.g. x ending at 10 and y ending at 4 give
            // (int)(4 - 10) = -6, so x sorts ahead.
            if (x.StartFileOffset == y.StartFileOffset)
                return (int)(y.EndFileOffset - x.EndFileOffset);
            return (int)(x.StartFileOffset - y.StartFileOffset);
        }
    }
}
