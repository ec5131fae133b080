/*
 * Keeps data references in a dictionary keyed by their durable id, for lookup, hashing and
 * serialization. Serialize writes the count followed by each reference, and Deserialize rebuilds
 * the dictionary from that same sequence.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Serialization;

namespace nCrunch.Compiler.RuntimeDataInspection
{
	[RequiresTypeForSerialization(typeof(RdiDataReference))]
	[RequiresTypeForSerialization(typeof(RdiDataReferenceDurableId))]
	public class RdiDataReferenceIndex : ISelfSerializable
	{
		private Dictionary<RdiDataReferenceDurableId, RdiDataReference> _dataReferences;

		public RdiDataReferenceIndex(Int32 expectedNumberOfDataReferences)
		{
			_dataReferences = new Dictionary<RdiDataReferenceDurableId, RdiDataReference>(expectedNumberOfDataReferences);
		}

		public void AddDataReference(RdiDataReference reference)
		{
			// Dictionary.Add throws ArgumentException if a reference with the same id is already
			// present.
			_dataReferences.Add(reference.Id, reference);
		}

		public bool ContainsReference(RdiDataReferenceDurableId dataReferenceId)
		{
			return _dataReferences.ContainsKey(dataReferenceId);
		}

		public RdiDataReference GetDataReference(RdiDataReferenceDurableId dataReferenceId)
		{
			// Throws KeyNotFoundException for an unknown id; call ContainsReference first to
			// check.
			return _dataReferences[dataReferenceId];
		}

		public void Hash(ref FNV64 hash)
		{
			// The hash follows the dictionary's enumeration order, so the same references added in
			// a different order may hash differently.
			foreach (var dataReference in _dataReferences.Values)
			{
				dataReference.Hash(ref hash);
			}
		}

		public void Serialize(SerializationContext context)
		{
			context.Writer.Write(_dataReferences.Count);
			foreach (var dataReference in _dataReferences.Values)
				context.Serializer.SerializeKnownType<RdiDataReference>(context, dataReference, false, false);
		}

		public void Deserialize(DeserializationContext context)
		{
			var count = context.Reader.ReadInt32();
			_dataReferences = new Dictionary<RdiDataReferenceDurableId, RdiDataReference>(count);
			for (; count > 0; count--)
			{
				var dataReference = context.Serializer.DeserializeKnownType<RdiDataReference>(context, false, false);
				// The indexer is used here, so a repeated id in the stream keeps the last
				// reference instead of throwing.
				_dataReferences[dataReference.Id] = dataReference;
			}
		}
	}
}
