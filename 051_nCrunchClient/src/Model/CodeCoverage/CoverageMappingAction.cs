/*
 * Holds a line tracker and a version range so that a line index can be carried between document
 * versions. MappingRequired is true only when the source version is older than the target; the
 * translation itself is done by the tracker.
 */
using nCrunch.Core.ChangeTracking;

namespace nCrunch.Client.Model.CodeCoverage
{
	public struct CoverageMappingAction
	{
		private readonly DocumentLineTracker _tracker;
		private readonly int _fromVersion;
		private readonly int _toVersion;

		public CoverageMappingAction(DocumentLineTracker tracker, int fromVersion, int toVersion)
		{
			_tracker = tracker;
			_fromVersion = fromVersion;
			_toVersion = toVersion;
		}

		public bool MappingRequired
		{
			get { return _fromVersion < _toVersion; }
		}

		public int UpdateLineToSpecificVersion(int lineIndex)
		{
			return _tracker.UpdateLineToSpecificVersion(_fromVersion, _toVersion, lineIndex);
		}
	}
}
