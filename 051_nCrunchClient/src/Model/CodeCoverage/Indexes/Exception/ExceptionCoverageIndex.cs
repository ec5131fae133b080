/*
 * Stores exception coverage points, each holding one ExceptionStackEntry as its payload. The write
 * and read sides must align their bit streams in the same place, so that the stack entry is
 * serialized on a byte boundary after the packed position bits.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.Serialization;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.CodeCoverage.Indexes.Exception
{
	public class ExceptionCoverageIndex : CoverageIndex<ExceptionCoveragePoint>, ISelfSerializable
	{
		protected override void WritePoint(SerializationContext context, BitWriter writer, CoveragePoint point)
		{
			// Pads and flushes the bit writer so the serializer writes whole bytes after the
			// packed fields.
			writer.AlignAndFlush();

			context.Serializer.SerializeKnownType<ExceptionStackEntry>(context, ((ExceptionCoveragePoint)point).StackEntry, false, false);
		}

		protected override CoveragePoint ReadPoint(DeserializationContext context, BitReader reader, ModelTest test, ModelCodeMember codeMember, int lineIndex)
		{
			// Skips the same padding the writer added, so the stack entry bytes are read from the
			// right place.
			reader.Align();

			return new ExceptionCoveragePoint(test, codeMember, lineIndex, context.Serializer.DeserializeKnownType<ExceptionStackEntry>(context, false, false));
		}

		protected override bool EnforcePointAlignmentWithBuildMarkers => false;
	}
}
