/*
 * Converts a selected runtime-data frame and its presentation state into a serializable
 * McpRdiFrame. Map walks the selected frame's tree through EnumerateFrames to collect messages. It
 * then turns the frame's data values into unexecuted data points and per-line values, its
 * control-flow paths into lines, and its sub-frames into grouped navigation entries. Lines are
 * keyed by one-based source line number, with 0 standing for any location the presentation cannot
 * place. Because getLine creates lines on demand, every value and sub-frame finds a line to attach
 * to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.MCP
{
    public class McpRdiFrameMapper
    {
        /// <summary>
        /// Depth-first pre-order walk over a frame and all its descendants; a null root yields
        /// nothing.
        /// </summary>
        public static IEnumerable<RdiScopeFrame> EnumerateFrames(RdiScopeFrame root)
        {
            if (root == null) { yield break; }
            var stack = new Stack<RdiScopeFrame>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var frame = stack.Pop();
                yield return frame;
                // Children are pushed last-first so that they pop, and are yielded, in their
                // stored order.
                for (var i = frame.SubFrames.Count - 1; i >= 0; i--) { stack.Push(frame.SubFrames[i]); }
            }
        }

        /// <summary>
        /// The (null) token keeps a recorded null distinct from value text and is the same token
        /// that filters match against.
        /// </summary>
        public static string FormatValue(object value)
        {
            return value == null ? "(null)" : value.ToString();
        }

        /// <summary>
        /// A call marker records that a method call happened rather than holding a value; it is
        /// recognised either by its data type or by a browsable-call reference.
        /// </summary>
        public static bool IsCallMarker(RdiDataPointValue value)
        {
            return value.DataType == RdiDataReferenceDataType.CallingMethodScopeFrameIndex || value.DataPoint.Reference.Type == RdiDataReferenceType.BrowsableMethodCall;
        }

        public static McpRdiFrame Map(PresentableRdiScopeFrame presentation, RdiScopeFrame selected)
        {
            var mapped = new McpRdiFrame
            {
                TestName = presentation.Test?.DisplayName.ToString(),
                SourceFilePath = presentation.SelectedLine?.DocumentFilePath.AbsolutePath,
                Message = string.Join("\n", new[] { presentation.Message }
                    .Concat(EnumerateFrames(selected).Select(f => f.WarningMessage))
                    .Concat(EnumerateFrames(selected).SelectMany(f => f.DataValues).Where(IsCallMarker).Select(v => v.ErrorMessage))
                    .Where(m => !string.IsNullOrEmpty(m)).Distinct()),
                ScopeFrameId = selected == null ? null : McpRdiIdentifier.Encode(selected.FrameId),
                TotalFrameCount = presentation.TotalFilteredFlatFrameCountForScope,
                SelectedFrameIndex = presentation.FilteredFlatScopeFrameIndex,
                ParentFrameId = selected == null ? null : McpRdiIdentifier.Encode(selected.ParentFrameId),
                CallerFrameId = selected == null ? null : McpRdiIdentifier.Encode(selected.CalledByFrameId),
                UnexecutedDataPoints = new McpRdiDataPoint[0],
                ExecutedLines = new McpRdiLine[0]
            };
            if (selected == null) { return mapped; }
            // A nested frame, such as a loop iteration, is counted among its siblings instead. The
            // parent is looked up in the top frame's tree, and the siblings are the parent's
            // sub-frames with the same scope. If no parent is found, the frame counts alone,
            // giving a count of 1 and an index of 0.
            if (selected != presentation.TopFrame)
            {
                var parent = EnumerateFrames(presentation.TopFrame).FirstOrDefault(f => f.FrameId == selected.ParentFrameId);
                var siblings = parent == null ? new[] { selected } : parent.SubFrames.Where(f => f.Scope.DurableId == selected.Scope.DurableId).ToArray();
                mapped.TotalFrameCount = (uint)siblings.Length;
                mapped.SelectedFrameIndex = (uint)Array.IndexOf(siblings, selected);
            }
            // A NotSet value marks a data point that this frame never reached.
            mapped.UnexecutedDataPoints = selected.DataValues.Where(v => v.DataType == RdiDataReferenceDataType.NotSet).Select(v => new McpRdiDataPoint
            {
                DataPointId = McpRdiIdentifier.Encode(v.DataPoint.DurableId),
                Name = v.Name,
                LineNumber = dataPointLine(presentation, v)
            }).ToArray();
            var lines = new List<McpRdiLine>();
            foreach (var path in selected.ControlFlowPaths)
            {
                int lineNumber = controlFlowLine(presentation, path.Origin);
                RdiControlFlowLineDetails details;
                // The TryGetValue result is not checked, so an origin with no entry leaves details
                // at its default.
                selected.ControlFlowLineDetails.TryGetValue(path.Origin, out details);
                lines.Add(new McpRdiLine
                {
                    LineNumber = lineNumber,
                    NextLineNumber = controlFlowLine(presentation, path.Destination),
                    ExecutionTimeMilliseconds = details.ExecutionTime,
                    SubFrames = new McpRdiSubFrame[0],
                    DataPointValues = new McpRdiDataPointValue[0]
                });
            }
            var values = selected.DataValues.Where(v => v.DataType != RdiDataReferenceDataType.NotSet).ToArray();
            var callMarkersByValue = new Dictionary<RdiDataPointValue, RdiDataPointValue>();
            // A call with a return value is keyed by that return value, so the value stands in for
            // the call; a call without one is keyed by itself. If two markers resolve to the same
            // return value, the later marker wins.
            foreach (var marker in values.Where(IsCallMarker)) { callMarkersByValue[findReturnValue(values, marker) ?? marker] = marker; }
            // Markers that have a return value are left out here, because that return value
            // already represents them. Each group holds the values on one line; assigning
            // DataPointValues replaces the line's list, but each line number appears in only one
            // group.
            foreach (var group in values.Where(v => !IsCallMarker(v) || callMarkersByValue.ContainsKey(v)).GroupBy(v => dataPointLine(presentation, v)))
            {
                getLine(lines, group.Key).DataPointValues = group.Select(v =>
                {
                    RdiDataPointValue marker;
                    callMarkersByValue.TryGetValue(v, out marker);
                    RdiScopeFrameIdentifier target;
                    // When the value stands in for a call, the navigation target is looked up by
                    // the marker's data point; otherwise it is looked up by the value's own data
                    // point.
                    selected.MethodCallTargetsByDataPoint.TryGetValue((marker ?? v).DataPoint.DurableId, out target);
                    // Value is chosen in this order: JSON null for a bare call marker, then any
                    // error message, then a fixed text for unsupported values, then the formatted
                    // value.
                    return new McpRdiDataPointValue
                    {
                        DataPointId = McpRdiIdentifier.Encode(v.DataPoint.DurableId),
                        CallTargetFrameId = McpRdiIdentifier.Encode(target),
                        Name = v.Name,
                        Value = IsCallMarker(v) ? null : v.ErrorMessage ?? (v.DataType == RdiDataReferenceDataType.Unsupported ? "(unsupported value)" : FormatValue(v.Value))
                    };
                }).ToArray();
            }
            var scopeStarts = presentation.ScopeStartLineIndexesByScopeDurableId;
            foreach (var group in selected.SubFrames.GroupBy(f => f.Scope.DurableId))
            {
                int index;
                var line = getLine(lines, scopeStarts.TryGetValue(group.Key, out index) ? index + 1 : 0);
                line.SubFrames = line.SubFrames.Concat(new[] { new McpRdiSubFrame { FrameCount = group.Count(), ScopeFrameId = McpRdiIdentifier.Encode(group.First().FrameId) } }).ToArray();
            }
            mapped.ExecutedLines = lines.ToArray();
            return mapped;
        }

        /// <summary>
        /// Finds the first non-marker return-result value in the same scope and at the same IL
        /// offset as the call; returns null when there is none.
        /// </summary>
        private static RdiDataPointValue findReturnValue(IEnumerable<RdiDataPointValue> values, RdiDataPointValue marker)
        {
            return values.FirstOrDefault(value => !IsCallMarker(value) && value.DataPoint.Reference.Type == RdiDataReferenceType.MethodReturnResult && value.DataPoint.DurableId.ScopeId == marker.DataPoint.DurableId.ScopeId && value.DataPoint.ILOffset == marker.DataPoint.ILOffset);
        }

        /// <summary>
        /// Returns the existing line with this number, or appends a new empty one, so lines created
        /// here follow the control-flow lines.
        /// </summary>
        private static McpRdiLine getLine(List<McpRdiLine> lines, int lineNumber)
        {
            var line = lines.FirstOrDefault(l => l.LineNumber == lineNumber);
            if (line != null) { return line; }
            line = new McpRdiLine { LineNumber = lineNumber, SubFrames = new McpRdiSubFrame[0], DataPointValues = new McpRdiDataPointValue[0] };
            lines.Add(line);
            return line;
        }

        /// <summary>
        /// Converts the marker's zero-based compiled line index to a one-based number; a missing or
        /// negative index gives 0.
        /// </summary>
        private static int dataPointLine(PresentableRdiScopeFrame presentation, RdiDataPointValue value)
        {
            RdiDataPointLocation location;
            return presentation.MarkerLocationByDataPoint.TryGetValue(value.DataPoint.DurableId, out location) && location.CompiledLineIndex >= 0 ? location.CompiledLineIndex + 1 : 0;
        }

        /// <summary>
        /// Same conversion for a control-flow line: index 4 gives 5, and a missing entry gives 0.
        /// </summary>
        private static int controlFlowLine(PresentableRdiScopeFrame presentation, RdiControlFlowLineDurableId line)
        {
            int index;
            return presentation.LineIndexesByControlFlowLine.TryGetValue(line, out index) && index >= 0 ? index + 1 : 0;
        }
    }
}
