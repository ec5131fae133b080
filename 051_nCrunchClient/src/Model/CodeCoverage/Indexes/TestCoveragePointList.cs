/*
 * An intrusive doubly linked list holding every coverage point of one test, threaded through each
 * point's NextPointForSameTest and PreviousPointForSameTest links. Add prepends, Insert splices a
 * point in after a given one or at the head, and the enumerator walks forward from FirstPoint. The
 * enumerator's first MoveNext reports only whether the list is empty; each later call steps one
 * link.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
    public class TestCoveragePointList<TPointType> : CoveragePointList, IEnumerable<TPointType> where TPointType : CoveragePoint
    {
        /// <summary>
        /// Each read builds a new empty list, so adding to the result never affects another caller.
        /// </summary>
        public static TestCoveragePointList<TPointType> Empty => new TestCoveragePointList<TPointType>(null);

        public TestCoveragePointList(CoveragePoint firstPoint) : base(firstPoint)
        {
        }

        public IEnumerator<TPointType> GetEnumerator()
        {
            return new TestCoveragePointEnumerator<TPointType>((TPointType) FirstPoint);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new TestCoveragePointEnumerator<TPointType>((TPointType) FirstPoint);
        }

        public void Add(CoveragePoint point)
        {
            point.NextPointForSameTest = FirstPoint;
            if (FirstPoint != null)
            {
                FirstPoint.PreviousPointForSameTest = point;
            }
            FirstPoint = point;
        }

        /// <summary>
        /// With insertAfter null, the point becomes the head. Otherwise it is spliced in between
        /// insertAfter and its successor: A→C with B inserted after A becomes A→B→C, with C's back
        /// link pointing to B.
        /// </summary>
        public void Insert(CoveragePoint pointToInsert, CoveragePoint insertAfter)
        {
            if (insertAfter == null)
            {
                if (FirstPoint != null)
                {
                    FirstPoint.PreviousPointForSameTest = pointToInsert;
                }
                pointToInsert.NextPointForSameTest = FirstPoint;
                FirstPoint = pointToInsert;
                return;
            }

            pointToInsert.NextPointForSameTest = insertAfter.NextPointForSameTest;
            if (insertAfter.NextPointForSameTest != null)
            {
                insertAfter.NextPointForSameTest.PreviousPointForSameTest = pointToInsert;
            }
            pointToInsert.PreviousPointForSameTest = insertAfter;
            insertAfter.NextPointForSameTest = pointToInsert;
        }

        private struct TestCoveragePointEnumerator<TEnumeratorPointType> : IEnumerator<TEnumeratorPointType> where TEnumeratorPointType : CoveragePoint
        {
            private TEnumeratorPointType _currentPoint;
            private bool _isFirstCall;

            public TestCoveragePointEnumerator(TEnumeratorPointType firstPoint)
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
                // Once the chain ends, further calls keep returning false and Current stays on the
                // last point.
                if (_currentPoint.NextPointForSameTest == null)
                {
                    return false;
                }
                _currentPoint = (TEnumeratorPointType) _currentPoint.NextPointForSameTest;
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
