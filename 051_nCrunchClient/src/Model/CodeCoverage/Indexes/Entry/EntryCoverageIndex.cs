/*
 * Stores entry coverage points, which hold only test, code member and line. Nothing is written per
 * point, and reading builds the point from the shared position data.
 */
using nCrunch.Common;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.Model.CodeCoverage.Indexes.Entry
{
	public class EntryCoverageIndex : CoverageIndex<EntryCoveragePoint>, ISelfSerializable
	{
		protected override void WritePoint(SerializationContext context, BitWriter writer, CoveragePoint point)
		{

		}

		protected override CoveragePoint ReadPoint(DeserializationContext context, BitReader reader, ModelTest test, ModelCodeMember codeMember, int lineIndex)
		{
			return new EntryCoveragePoint(test, codeMember, lineIndex);
		}

		protected override bool EnforcePointAlignmentWithBuildMarkers => false;
	}
}
