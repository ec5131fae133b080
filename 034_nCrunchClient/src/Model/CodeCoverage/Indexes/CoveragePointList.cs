/*
 * Holds the head of one member line's chain of coverage points, linked through the
 * same-member-line fields. New points are pushed onto the front, so enumeration yields the newest
 * first. Walking the chain can be done two ways: a typed struct enumerator that casts each point
 * to the list's point type, or an untyped iterator.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
    public abstract class CoveragePointList
    {
        public CoveragePoint FirstPoint;

        public CoveragePointList(CoveragePoint firstPoint)
        {
            FirstPoint = firstPoint;
        }
    }

    public class MemberCoveragePointList<TPointType> : CoveragePointList, IEnumerable<TPointType>, IEnumerableWithRemovedTests where TPointType : CoveragePoint
    {
        public MemberCoveragePointList(CoveragePoint firstPoint)
            : base(firstPoint)
        {
        }

        public IEnumerator<TPointType> GetEnumerator()
        {
            return new MemberCoveragePointEnumerator<TPointType>((TPointType)FirstPoint);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new MemberCoveragePointEnumerator<TPointType>((TPointType)FirstPoint);
        }

        /// <summary>
        /// Inserts at the head in constant time, so an enumerator created earlier, which starts
        /// from the old head, never sees this point.
        /// </summary>
        public void Add(CoveragePoint point)
        {
            point.NextPointForSameCodeMemberLine = FirstPoint;
            if (FirstPoint != null)
                FirstPoint.PreviousPointForSameCodeMemberLine = point;

            FirstPoint = point;
        }

        /// <summary>
        /// Walks the same chain as the typed enumerator but yields plain points, with no cast to
        /// the list's point type.
        /// </summary>
        public IEnumerable<CoveragePoint> EnumerateWithRemovedTests()
        {
            CoveragePoint currentPoint = FirstPoint;
            while (currentPoint != null)
            {
                yield return currentPoint;
                currentPoint = currentPoint.NextPointForSameCodeMemberLine;
            }
        }

        /// <summary>
        /// A cast of a point of another subtype found in the chain throws InvalidCastException when
        /// MoveNext reaches it.
        /// </summary>
        struct MemberCoveragePointEnumerator<TEnumeratorPointType> : IEnumerator<TEnumeratorPointType> where TEnumeratorPointType : CoveragePoint
        {
            TEnumeratorPointType _currentPoint;
            bool _isFirstCall;

            public MemberCoveragePointEnumerator(TEnumeratorPointType firstPoint)
            {
                _currentPoint = firstPoint;
                _isFirstCall = true;
            }

            /// <summary>
            /// The first call does not advance; it only reports whether the list had a head. Later
            /// calls step along the same-member-line links.
            /// </summary>
            public bool MoveNext()
            {
                if (_isFirstCall)
                {
                    _isFirstCall = false;
                    return _currentPoint != null;
                }

                if (_currentPoint.NextPointForSameCodeMemberLine == null) return false;
                _currentPoint = (TEnumeratorPointType)_currentPoint.NextPointForSameCodeMemberLine;

                return true;
            }

            public void Reset()
            {
                throw new NotImplementedException();
            }

            TEnumeratorPointType IEnumerator<TEnumeratorPointType>.Current
            {
                get { return _currentPoint; }
            }

            public object Current
            {
                get { return _currentPoint; }
            }

            public void Dispose()
            {
            }
        }
    }
}
