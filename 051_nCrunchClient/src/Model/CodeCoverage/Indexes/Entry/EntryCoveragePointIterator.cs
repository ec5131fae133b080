/*
 * Walks an ordered list of entry points by index for the coverage index code. IsEnd must be false
 * before any Current property or GetCoveragePoint is read, or the list indexer throws.
 */
using System.Collections.Generic;

namespace nCrunch.Client.Model.CodeCoverage.Indexes.Entry
{
	public class EntryCoveragePointIterator : ICoveragePointIterator<EntryCoveragePoint>
	{
		private IList<EntryCoveragePoint> _points;
		private int _currentIndex;

		public EntryCoveragePointIterator(IList<EntryCoveragePoint> points)
		{
			_points = points;
		}

		public int CurrentLineIndex => _points[_currentIndex].LineIndex;

		public ModelCodeMember CurrentCodeMember => _points[_currentIndex].CodeMember;

		public void Next()
		{
			_currentIndex++;
		}

		/// <summary>
		/// An empty list is at its end right away, because the index starts at zero.
		/// </summary>
		public bool IsEnd => _currentIndex >= _points.Count;

		public EntryCoveragePoint GetCoveragePoint()
		{
			return _points[_currentIndex];
		}
		
		/// <summary>
		/// Entry points carry no data beyond their position, so there is nothing to copy and this
		/// always reports no change.
		/// </summary>
		public bool TryUpdateCoveragePoint(EntryCoveragePoint point)
		{
			return false;
		}
	}
}
