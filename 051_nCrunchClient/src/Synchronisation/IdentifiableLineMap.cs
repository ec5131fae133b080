/*
 * Pairs a DocumentLineMap with a fresh random Guid, so each wrapped map gets its own identity even
 * when two maps have equal contents.
 */
using System;
using nCrunch.Core.ChangeTracking;

namespace nCrunch.Client.Synchronisation
{
	[Serializable]
	public class IdentifiableLineMap
	{
		public IdentifiableLineMap(DocumentLineMap lineMap)
		{
			LineMap = lineMap;
			Id = Guid.NewGuid();
		}

		public Guid Id { get; private set; }
		public DocumentLineMap LineMap { get; private set; }
	}
}
