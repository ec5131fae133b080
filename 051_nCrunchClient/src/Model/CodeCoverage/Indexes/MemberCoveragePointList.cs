/*
 * A list of the coverage points recorded on one code member line. The links are stored on the
 * points themselves through NextPointForSameCodeMemberLine and PreviousPointForSameCodeMemberLine,
 * so no separate nodes are allocated. Add pushes onto the front, so enumeration yields the newest
 * point first.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
    public class MemberCoveragePointList<TPointType> : CoveragePointList, IEnumerable<TPointType>, IEnumerableWithRemovedTests
        where TPointType : CoveragePoint
    {
        public MemberCoveragePointList(CoveragePoint firstPoint) : base(firstPoint) { }

        public IEnumerator<TPointType> GetEnumerator()
        {
            return new MemberCoveragePointEnumerator<TPointType>((TPointType) FirstPoint);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new MemberCoveragePointEnumerator<TPointType>((TPointType) FirstPoint);
        }
        
        /// <summary>
        /// Constant-time prepend: the new point links forward to the old head, the old head links
        /// back to it, and the new point becomes FirstPoint.
        /// </summary>
        public void Add(CoveragePoint point)
        {
            point.NextPointForSameCodeMemberLine = FirstPoint;
            if (FirstPoint != null)
            {
                FirstPoint.PreviousPointForSameCodeMemberLine = point;
            }
            FirstPoint = point;
        }

        /// <summary>
        /// Walks the same chain as the typed enumerator, yielding each point as a plain
        /// CoveragePoint without casting.
        /// </summary>
        public IEnumerable<CoveragePoint> EnumerateWithRemovedTests() {
            var point = FirstPoint;
            while (point != null) {
                yield return point;
                point = point.NextPointForSameCodeMemberLine;
            }
        }

        /// <summary>
        /// The first MoveNext only reports whether the list is non-empty, without advancing; each
        /// later call steps one link forward. Reset is not supported.
        /// </summary>
        private struct MemberCoveragePointEnumerator<TEnumeratorPointType> : IEnumerator<TEnumeratorPointType> where TEnumeratorPointType : CoveragePoint
        {
            private TEnumeratorPointType _currentPoint;
            private bool _isFirstCall;

            public MemberCoveragePointEnumerator(TEnumeratorPointType firstPoint)
            {
                _currentPoint = firstPoint;
                _isFirstCall = true;
            }

            public bool MoveNext()
            {
                if (_isFirstCall)
                {
                    _isFirstCall = false;
                    return _currentPoint != null;
                }
                // Once the chain ends, every further call returns false and Current stays on the
                // last point.
                if (_currentPoint.NextPointForSameCodeMemberLine == null)
                {
                    return false;
                }
                _currentPoint = (TEnumeratorPointType) _currentPoint.NextPointForSameCodeMemberLine;
                return true;
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }

            TEnumeratorPointType IEnumerator<TEnumeratorPointType>.Current => _currentPoint;
            public object Current => _currentPoint;

            public void Dispose()
            {
            }
        }
    }
}
