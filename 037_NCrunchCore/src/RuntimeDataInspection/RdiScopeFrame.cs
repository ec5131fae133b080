/*
 * Holds one recorded execution of a scope: its logged data values, nested sub-frames forming a
 * tree, control flow paths and details, async pause times, and method-call links.
 * RdiScopeRecordWalker fills it by appending to the collections, which the constructor creates and
 * private setters keep in place. Lookups recurse depth-first through SubFrames. Filtering runs in
 * two steps: MatchesSearchCriteria tests the whole tree against each filter, and
 * StripUnmatchingSubFrames prunes sub-frames that fail one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection
{
	[Serializable]
	public class RdiScopeFrame
	{
		/// <summary>
		/// Lazy cache for ContainsedDataPoints built from DataValues on first read; it is not
		/// serialized, so a deserialized frame rebuilds it, and values added after the first read
		/// are not reflected.
		/// </summary>
		[NonSerialized]
		private HashSet<RdiDataPointDurableId> _containedDataPoints;

		public RdiScopeFrame()
		{
			DataValues = new List<RdiDataPointValue>();
			SubFrames = new List<RdiScopeFrame>();
			MethodCallTargetsByDataPoint = new Dictionary<RdiDataPointDurableId, RdiScopeFrameIdentifier>();
			ControlFlowPaths = new List<RdiControlFlowPath>();
			ControlFlowLineDetails = new Dictionary<RdiControlFlowLineDurableId, RdiControlFlowLineDetails>();
			AsyncPauseTimesByControlFlowOrigin = new Dictionary<RdiControlFlowLineDurableId, uint>();
		}
		
		public RdiScope Scope { get; set; }
		
		/// <summary>
		/// Searches the whole sub-frame tree by ScopeTransientId; the frame itself is not checked.
		/// </summary>
		public bool ContainsSubScope(uint scopeTransientId)
		{
			foreach (var subFrame in SubFrames)
			{
				if (subFrame.FrameId.ScopeTransientId == scopeTransientId)
					return true;

				if (subFrame.ContainsSubScope(scopeTransientId))
					return true;
			}

			return false;
		}

		public ComponentUniqueName ComponentUniqueName { get; private set; }

		public string WarningMessage { get; set; }

		public List<RdiDataPointValue> DataValues { get; private set; }
		
		public List<RdiScopeFrame> SubFrames { get; private set; }
		
		public List<RdiControlFlowPath> ControlFlowPaths { get; private set; }

		public Dictionary<RdiControlFlowLineDurableId, uint> AsyncPauseTimesByControlFlowOrigin { get; private set; }

		public Dictionary<RdiControlFlowLineDurableId, RdiControlFlowLineDetails> ControlFlowLineDetails { get; private set; }

		public RdiScopeFrameIdentifier FrameId { get; set; }
		
		public RdiScopeFrameIdentifier ParentFrameId { get; set; }
		
		public uint FrameCountForScope { get; set; }

		public uint FilteredScopeFrameIndex { get; set; }

		public uint UnfilteredScopeFrameIndex { get; set; }

		public uint? SelectedRelativeSubFramePosition { get; set; }

		public Dictionary<RdiDataPointDurableId, RdiScopeFrameIdentifier> MethodCallTargetsByDataPoint { get; private set; }

		public RdiScopeFrameIdentifier CalledByFrameId { get; set; }

		public HashSet<RdiDataPointDurableId> ContainedDataPoints
		{
			get { return _containedDataPoints ??= DataValues.Select(v => v.DataPoint.DurableId).ToHashSet(); }
		}

		/// <summary>
		/// Every filter must return true: both false and null (the data point is nowhere in this
		/// tree) reject the frame. An empty filter array matches.
		/// </summary>
		public bool MatchesSearchCriteria(RdiComponentStructure rdiStructure, RdiDataPointExpandedFilter[] filters)
		{
			foreach (var filter in filters)
			{
				var matchResult = checkMatchesFilter(filter, rdiStructure.GetDataPointTransientIdFromPossibleDurableIds(filter.DataPoints));
				if (matchResult != true)
					return false;
			}

			return true;
		}

		/// <summary>
		/// Three-valued result: the filter's result on this frame's first value for the data point,
		/// else true if any sub-frame matches, false if some sub-frame has the point but none
		/// match, null if none has it. Example: sub-frames giving null, false, true yield true;
		/// null, false yield false.
		/// </summary>
		private bool? checkMatchesFilter(RdiDataPointExpandedFilter filter, uint dataPointTransientId)
		{
			foreach (var dataPointValue in DataValues)
			{
				if (dataPointValue.DataPoint.TransientId == dataPointTransientId)
					return filter.CheckForMatch(dataPointValue.Value);
			}

			var anySubFrameSatisfied = false;
			foreach (var subFrame in SubFrames)
			{
				var result = subFrame.checkMatchesFilter(filter, dataPointTransientId);
				if (result != null)
				{
					anySubFrameSatisfied = true;
					if (result == true)
					{
						return true;
					}
				}
			}

			if (anySubFrameSatisfied)
				return false;

			return null;
		}
		
		/// <summary>
		/// dataPointTransientIds lines up with filters by index. A sub-frame is removed only on a
		/// false result; null keeps it. Kept sub-frames are pruned recursively.
		/// </summary>
		public void StripUnmatchingSubFrames(RdiDataPointExpandedFilter[] filters, uint[] dataPointTransientIds)
		{
			for (int s = 0; s < SubFrames.Count; s++)
			{
				bool subFrameRetained = true;
				for (int f = 0; f < filters.Length; f++)
				{
					var result = SubFrames[s].checkMatchesFilter(filters[f], dataPointTransientIds[f]);
					
					if (result == false)
					{
						SubFrames.RemoveAt(s);
						subFrameRetained = false;
						// Step back so the element shifted into slot s by RemoveAt is examined
						// next.
						s--;
						break;
					}
				}

				if (subFrameRetained)
					SubFrames[s].StripUnmatchingSubFrames(filters, dataPointTransientIds);
			}
		}

		/// <summary>
		/// Depth-first; the first sub-frame whose scope durable id and frame index both match wins,
		/// or null.
		/// </summary>
		public RdiScopeFrame FindSubFrameForScope(RdiScopeDurableId scopeId, uint frameIndex)
		{
			foreach (var subFrame in SubFrames)
			{
				if (subFrame.Scope.DurableId == scopeId && subFrame.FrameId.ScopeFrameIndex == frameIndex)
					return subFrame;

				var subFrameSubFrame = subFrame.FindSubFrameForScope(scopeId, frameIndex);
				if (subFrameSubFrame != null)
					return subFrameSubFrame;
			}

			return null;
		}
		
		/// <summary>
		/// Checks this frame's own map first, then each sub-frame depth-first; Empty means no link
		/// anywhere.
		/// </summary>
		public RdiScopeFrameIdentifier GetMethodCallTarget(RdiDataPointDurableId methodCallDataPoint)
		{
			if (MethodCallTargetsByDataPoint.TryGetValue(methodCallDataPoint, out var result))
				return result;
			
			foreach (var subFrame in SubFrames)
			{
				result = subFrame.GetMethodCallTarget(methodCallDataPoint);
				if (result != RdiScopeFrameIdentifier.Empty)
					return result;
			}

			return RdiScopeFrameIdentifier.Empty;
		}

		/// <summary>
		/// Placeholders (DataType NotSet) are dropped unless requested, and the flag applies to
		/// this frame only because sub-frames are called with the default.
		/// </summary>
		public List<RdiDataPointValue> GetAllDataValues(bool includePlaceholders = false)
		{
			var result = new List<RdiDataPointValue>();
			
			result.AddRange(DataValues.Where(d => includePlaceholders || d.DataType != RdiDataReferenceDataType.NotSet));
			
			foreach (var subFrame in SubFrames)
				result.AddRange(subFrame.GetAllDataValues());

			return result;
		}

		/// <summary>
		/// Linear scan by transient id; checkSubFrames extends it to the whole tree.
		/// </summary>
		public bool ContainsDataPoint(uint dataPointTransientId, bool checkSubFrames)
		{
			for (var i = 0; i < DataValues.Count; i++)
			{
				if (DataValues[i].DataPoint.TransientId == dataPointTransientId)
					return true;
			}

			if (checkSubFrames)
			{
				foreach (var subFrame in SubFrames)
				{
					if (subFrame.ContainsDataPoint(dataPointTransientId, true))
						return true;
				}
			}

			return false;
		}
	}
}
