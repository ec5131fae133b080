/*
 * Describes single-line changes to a CoverageMarkerSet's marker array, each addressed by a
 * zero-based LineIndex. A delta either replaces a whole marker, overwrites an existing marker's
 * fields and colors, or clears a slot. Only the field delta writes itself out by hand; the other
 * two are marked Serializable.
 */
using System;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common.Serialization;
using nCrunch.Core;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
    public abstract class CoverageMarkerDelta
    {
        [Serializable]
        public class CompleteMarkerReplacementDelta : CoverageMarkerDelta
        {
            private CoverageMarker _newReplacementMarker;

            public CompleteMarkerReplacementDelta(CoverageMarker newReplacementMarker)
            {
                _newReplacementMarker = newReplacementMarker;
            }

            /// <summary>
            /// Derived from the marker's one-based LineNumber, so LineNumber 12 is index 11;
            /// setting it rewrites the marker's LineNumber.
            /// </summary>
            public sealed override int LineIndex
            {
                get { return _newReplacementMarker.LineNumber - 1; }
                set { _newReplacementMarker.LineNumber = value + 1; }
            }

            public override void ApplyToMarkers(CoverageMarkerSet existingMarkers)
            {
                existingMarkers.Markers[_newReplacementMarker.LineNumber - 1] = _newReplacementMarker;
                // Attaches the owning set so the marker can resolve its packed test ids through
                // CoverageMarkerSet.CoveringTestsByNumericId.
                _newReplacementMarker.MarkerSet = existingMarkers;
            }
        }

        public class MarkerFieldDelta : CoverageMarkerDelta, ISelfSerializable
        {
            private CoverageMarkerFields _updatedMarkerFields;
            private LightweightColor _color;
            private LightweightColor _secondaryColor;

            public MarkerFieldDelta(int lineIndex, CoverageMarkerFields updatedMarkerFields, LightweightColor color, LightweightColor secondaryColor)
            {
                _color = color;
                _secondaryColor = secondaryColor;
                _updatedMarkerFields = updatedMarkerFields;
                LineIndex = lineIndex;
            }

            public sealed override int LineIndex { get; set; }

            /// <summary>
            /// Changes a marker in place, so the slot must already hold a marker. Passing Empty
            /// colors makes the marker's Color and SecondaryColor getters compute them again.
            /// </summary>
            public override void ApplyToMarkers(CoverageMarkerSet existingMarkers)
            {
                var marker = existingMarkers.Markers[LineIndex];
                marker.Fields = _updatedMarkerFields;
                marker.Color = _color;
                marker.SecondaryColor = _secondaryColor;
            }

            /// <summary>
            /// LineIndex is written first, and Deserialize reads the values back in the same order.
            /// </summary>
            public void Serialize(SerializationContext context)
            {
                context.Writer.Write(LineIndex);
                context.Serializer.SerializeKnownType<CoverageMarkerFields>(context, _updatedMarkerFields);
                context.Writer.Write(_color.ToArgb());
                context.Writer.Write(_secondaryColor.ToArgb());
            }

            public void Deserialize(DeserializationContext context)
            {
                LineIndex = context.Reader.ReadInt32();
                _updatedMarkerFields = context.Serializer.DeserializeKnownType<CoverageMarkerFields>(context);
                _color = new LightweightColor(context.Reader.ReadInt32());
                _secondaryColor = new LightweightColor(context.Reader.ReadInt32());
            }
        }

        [Serializable]
        public class MarkerRemovedDelta : CoverageMarkerDelta
        {
            public MarkerRemovedDelta(int lineIndex)
            {
                LineIndex = lineIndex;
            }

            public sealed override int LineIndex { get; set; }

            public override void ApplyToMarkers(CoverageMarkerSet existingMarkers)
            {
                // A slot that is already empty throws, so removing the same line twice fails
                // instead of passing silently.
                if (existingMarkers.Markers[LineIndex] == null)
                {
                    throw new Exception("Marker on line " + LineIndex + " has already been removed");
                }

                existingMarkers.Markers[LineIndex] = null;
            }
        }

        public abstract void ApplyToMarkers(CoverageMarkerSet existingMarkers);
        public abstract int LineIndex { get; set; }
    }
}
