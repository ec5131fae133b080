/*
 * Walks an ordered list of exception points by index, like the entry iterator, but it can also
 * push the current point's stack entry onto another point. IsEnd must be false before reading the
 * current point.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Client.Model.CodeCoverage.Indexes.Exception
{
	public class ExceptionCoveragePointIterator : ICoveragePointIterator<ExceptionCoveragePoint>
	{
		private IList<ExceptionCoveragePoint> _points;
		private int _currentIndex;

		public ExceptionCoveragePointIterator(IList<ExceptionCoveragePoint> points)
		{
			_points = points;
		}

		public int CurrentLineIndex => _points[_currentIndex].LineIndex;

		public ModelCodeMember CurrentCodeMember => _points[_currentIndex].CodeMember;

		public void Next()
		{
			_currentIndex++;
		}

		public bool IsEnd => _currentIndex >= _points.Count;

		public ExceptionCoveragePoint GetCoveragePoint()
		{
			return _points[_currentIndex];
		}

		/// <summary>
		/// The direction is from the iterator's current point to the given point: for example, when
		/// the entries differ, the current entry replaces the one on the given point and the method
		/// returns true.
		/// </summary>
		public bool TryUpdateCoveragePoint(ExceptionCoveragePoint point)
		{
			var update = GetCoveragePoint().StackEntry;

			if (point.StackEntry.Equals(update))
				return false;

			point.StackEntry = update;

			return true;
		}
	}
}
