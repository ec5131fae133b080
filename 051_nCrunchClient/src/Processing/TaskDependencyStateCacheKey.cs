/*
 * Value-type key pairing a processing task type with a target component. Equality compares both
 * parts with ==, and the hash combines their hashes.
 */
using System;
using nCrunch.Core;

namespace nCrunch.Client.Processing
{
	public struct TaskDependencyStateCacheKey
	{
		public TaskDependencyStateCacheKey( Type processingTaskType, SnapshotComponent targetComponent ) : this()
		{
			ProcessingTaskType = processingTaskType;
			TargetComponent = targetComponent;
		}

		public Type ProcessingTaskType { get; private set; }
		public SnapshotComponent TargetComponent { get; private set; }

		public override bool Equals( object obj )
		{
			if ( obj == null )
				return false;

			if( !( obj is TaskDependencyStateCacheKey ) )
				return false;

			var key = (TaskDependencyStateCacheKey)obj;
			return key.ProcessingTaskType == ProcessingTaskType && key.TargetComponent == TargetComponent;
		}

		public override int GetHashCode()
		{
			// The two hashes are combined with XOR. A default key has null members and would throw
			// here, so both members must be set before hashing.
			return ProcessingTaskType.GetHashCode() ^ TargetComponent.GetHashCode();
		}
	}
}
