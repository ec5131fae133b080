/*
 * Describes single-line changes to a CoverageMarkerSet. Each change is applied in place by
 * ApplyToMarkers against the set's Markers array at a zero-based LineIndex. A delta either swaps
 * in a whole new marker, overwrites the fields and colours of the marker already on that line, or
 * clears the line. All three assume the set they are given has the same line layout as the one the
 * delta was built against.
 */
namespace nCrunch.Client.Model.CodeCoverage
{
    using System;
    using nCrunch.Client.Model.ModelEvents;
    using nCrunch.Common.Serialization;
    using nCrunch.Core;

    /// <summary>
    /// Base for the three kinds of line change; LineIndex is zero-based and is the value
    /// CoverageMarkerDeltaSet checks before applying a delta.
    /// </summary>
    public abstract class CoverageMarkerDelta
    {
        public abstract int LineIndex { get; set; }

        public abstract void ApplyToMarkers(CoverageMarkerSet existingMarkers);

        [Serializable]
        public class CompleteMarkerReplacementDelta : CoverageMarkerDelta
        {
            private readonly CoverageMarker _newReplacementMarker;

            public CompleteMarkerReplacementDelta(CoverageMarker newReplacementMarker)
            {
                _newReplacementMarker = newReplacementMarker;
            }

            /// <summary>
            /// Derived from the wrapped marker's one-based LineNumber rather than stored, so
            /// setting it moves the marker: LineNumber 12 reads as index 11, and setting index 11
            /// writes 12.
            /// </summary>
            public sealed override int LineIndex
            {
                get { return _newReplacementMarker.LineNumber - 1; }

                set { _newReplacementMarker.LineNumber = value + 1; }
            }

            /// <summary>
            /// Overwrites whatever is on the line, null or not, then points the marker back at the
            /// set it now belongs to.
            /// </summary>
            public override void ApplyToMarkers(CoverageMarkerSet existingMarkers)
            {
                existingMarkers.Markers[_newReplacementMarker.LineNumber - 1] = _newReplacementMarker;
                _newReplacementMarker.MarkerSet = existingMarkers;
            }
        }

        public class MarkerFieldDelta : CoverageMarkerDelta, ISelfSerializable
        {
            private CoverageMarkerFields _updatedMarkerFields;
            private LightweightColor _color;

            private LightweightColor _secondaryColor;

            private int _lineIndex;

            public MarkerFieldDelta(int lineIndex, CoverageMarkerFields updatedMarkerFields, LightweightColor color, LightweightColor secondaryColor)
            {
                _color = color;
                _secondaryColor = secondaryColor;

                _updatedMarkerFields = updatedMarkerFields;
                LineIndex = lineIndex;
            }

            public sealed override int LineIndex
            {
                get { return _lineIndex; }
                set { _lineIndex = value; }
            }

            /// <summary>
            /// Keeps the existing marker object and copies the fields and both colours onto it, so
            /// the line must already hold a marker or the property assignments fail.
            /// </summary>
            public override void ApplyToMarkers(CoverageMarkerSet existingMarkers)
            {
                var existingMarker = existingMarkers.Markers[LineIndex];
                existingMarker.Fields = _updatedMarkerFields;
                existingMarker.Color = _color;
                existingMarker.SecondaryColor = _secondaryColor;

                existingMarker.ToolTip = null; // Will need to regenerate the tooltip now
            }

            /// <summary>
            /// Writes LineIndex, the fields, then both colours as ARGB integers; Deserialize reads
            /// them back in exactly this order, so the two methods must change together.
            /// </summary>
            public void Serialize(SerializationContext context)
            {
                context.Writer.Write(LineIndex);
                context.Serializer.SerializeKnownType<CoverageMarkerFields>(context, _updatedMarkerFields, false, false);
                context.Writer.Write(_color.ToArgb());
                context.Writer.Write(_secondaryColor.ToArgb());
            }

            public void Deserialize(DeserializationContext context)
            {
                LineIndex = context.Reader.ReadInt32();
                _updatedMarkerFields = context.Serializer.DeserializeKnownType<CoverageMarkerFields>(context, false, false);
                _color = new LightweightColor(context.Reader.ReadInt32());
                _secondaryColor = new LightweightColor(context.Reader.ReadInt32());
            }
        }

        [Serializable]
        public class MarkerRemovedDelta : CoverageMarkerDelta
        {
            private int _lineIndex;

            public sealed override int LineIndex
            {
                get { return _lineIndex; }

                set { _lineIndex = value; }
            }

            public override void ApplyToMarkers(CoverageMarkerSet existingMarkers)
            {
                // Removal requires a marker on the line, so a delta built against a different
                // marker set is reported here rather than silently ignored.
                if (existingMarkers.Markers[LineIndex] == null)
                    throw new Exception("Partial marker set mismatch on line " + LineIndex + " - current marker set can't support this update delta!");

                existingMarkers.Markers[LineIndex] = null;
            }
        }
    }
}
