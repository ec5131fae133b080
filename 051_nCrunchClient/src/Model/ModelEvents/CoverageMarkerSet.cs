/*
 * Holds coverage markers and the covering tests keyed by numeric id, and writes and reads itself
 * through a serialization context. Serialize writes the marker count, each marker, the test count,
 * then each id and test pair. Deserialize must read in exactly that order. On reading, each
 * non-null marker gets MarkerSet pointing back to this set, and both collections are replaced only
 * after every read finishes.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.Model.ModelEvents
{
    [RequiresTypeForSerialization(typeof(CoverageMarker))]
    [RequiresTypeForSerialization(typeof(SimplifiedTest))]
    public class CoverageMarkerSet : ISelfSerializable
    {
        public void Serialize(SerializationContext context)
        {
            // The count prefix lets Deserialize size the marker array before reading the markers.
            context.Writer.Write(Markers.Length);

            foreach (var marker in Markers)
                context.Serializer.Serialize(context, marker, typeof(CoverageMarker));

            context.Writer.Write(CoveringTestsByNumericId.Count);

            foreach (var item in CoveringTestsByNumericId)
            {
                // The key is written as a uint ahead of its test, matching the ReadUInt32 call
                // when reading back.
                context.Writer.Write(item.Key);
                context.Serializer.Serialize(context, item.Value, typeof(SimplifiedTest));
            }
        }

        public void Deserialize(DeserializationContext context)
        {
            var markerCount = context.Reader.ReadInt32();
            var deserializedMarkers = new CoverageMarker[markerCount];
            for (var i = 0; i < markerCount; ++i)
            {
                var marker = (CoverageMarker) context.Serializer.Deserialize(context, typeof (CoverageMarker));
                // A null marker is kept as a null slot in the array, with no back-reference set.
                if (marker != null)
                    marker.MarkerSet = this;

                deserializedMarkers[i] = marker;
            }

            var testCount = context.Reader.ReadInt32();
            var deserializedTests = new Dictionary<uint, SimplifiedTest>(testCount);
            while (testCount > 0)
            {
                deserializedTests[context.Reader.ReadUInt32()] = (SimplifiedTest) context.Serializer.Deserialize(context, typeof (SimplifiedTest));
                --testCount;
            }

            // Assigning only at the end leaves the old collections in place if a read throws
            // partway through.
            CoveringTestsByNumericId = deserializedTests;
            Markers = deserializedMarkers;
        }

        /// <summary>
        /// Empty defaults mean a fresh instance serializes as two zero counts.
        /// </summary>
        public Dictionary<uint, SimplifiedTest> CoveringTestsByNumericId = new Dictionary<uint, SimplifiedTest>();
        public CoverageMarker[] Markers = CoverageMarker.EmptyArray;
    }
}
