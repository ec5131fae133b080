/*
 * Shared event carrying the tests coverage should now target, or null when none are given. The
 * array is the stored form; TestsToTarget builds a hash set from it on first read and caches it in
 * a field marked NonSerialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.Model.ModelEvents
{
    public class CoverageFilterChangedEvent : SharedEvent
    {
        public CoverageFilterChangedEvent(TestName[] testsToTarget)
        {
            if (testsToTarget == null)
                _testsToTarget = null;
            else
                _testsToTarget = testsToTarget;
        }

        public HashSet<TestName> TestsToTarget
        {
            get
            {
                if (_testsToTargetHash == null)
                {
                    // With a null array the property returns null on every read and caches
                    // nothing.
                    if (_testsToTarget == null)
                        return null;

                    // Built once; later changes to the array would not show up in the cached set.
                    _testsToTargetHash = _testsToTarget.ToHashSet();
                }

                return _testsToTargetHash;
            }
        }

        protected override string GetEventSummary()
        {
            if (TestsToTarget == null)
                return null;

            return TestsToTarget.ToString();
        }

        private TestName[] _testsToTarget;

        [NonSerialized]
        private HashSet<TestName> _testsToTargetHash;
    }
}
