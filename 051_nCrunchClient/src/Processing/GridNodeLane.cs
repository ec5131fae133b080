/*
 * Immutable pairing of a grid node id with a lane number. Equals, GetHashCode, == and != all
 * compare both fields, so two separately created instances with the same node and lane match as
 * dictionary or set keys.
 */
namespace nCrunch.Client.Processing
{
	using System;
	using Core.Grid;

	public class GridNodeLane
	{
		public GridNodeLane( GridNodeId nodeId, Int32 laneId )
		{
			this.NodeId = nodeId;
			this.LaneId = laneId;
		}

		public GridNodeId NodeId { get; }
		public Int32 LaneId { get; }

		public override Boolean Equals( Object obj )
		{
			var other = obj as GridNodeLane;

			if ( other == null )
			{
				return false;
			}

			return this.NodeId.Equals( other.NodeId ) && this.LaneId == other.LaneId;
		}

		public override Int32 GetHashCode()
		{
			// XOR of the two hashes keeps equal pairs hashing equally; lane 0 leaves the node's
			// hash unchanged.
			return this.NodeId.GetHashCode() ^ this.LaneId.GetHashCode();
		}

		public override String ToString()
		{
			return this.NodeId + ":" + this.LaneId;
		}

		public static Boolean operator ==( GridNodeLane objectA, GridNodeLane objectB )
		{
			// If exactly one side is null, the result is false. If both are null, it is true.
			// Otherwise Equals decides.
			if ( Object.ReferenceEquals( objectA, null ) != Object.ReferenceEquals( objectB, null ) )
			{
				return false;
			}

			if ( Object.ReferenceEquals( objectA, null ) )
			{
				return true;
			}

			return objectA.Equals( objectB );
		}

		public static Boolean operator !=( GridNodeLane objectA, GridNodeLane objectB )
		{
			return !( objectA == objectB );
		}
	}
}
