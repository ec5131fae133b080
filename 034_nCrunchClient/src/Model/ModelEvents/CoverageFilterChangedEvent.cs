/*
 * Carries a set of test names as a shared event. The array is the serialized state, and a hash set
 * is built from it on first read. A null array stays null through both the property and the
 * summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class CoverageFilterChangedEvent : SharedEvent
    {
        private TestName[] _testsToTarget;

        /// <summary>
        /// Excluded from serialization, so a received copy starts with this null and rebuilds it
        /// from the array on first access.
        /// </summary>
        [NonSerialized]
        private HashSet<TestName> _testsToTargetHash;

        public CoverageFilterChangedEvent( TestName[] testsToTarget )
        {
            if ( testsToTarget == null )
            {
                _testsToTarget = null;
                return;
            }

            _testsToTarget = testsToTarget;
        }

        public HashSet<TestName> TestsToTarget
        {
            get
            {
                if ( _testsToTargetHash == null )
                {
                    if ( _testsToTarget == null )
                    {
                        return null;
                    }

                    // Built once and cached, so later reads return the same set instance and any
                    // changes callers make to it persist.
                    _testsToTargetHash = _testsToTarget.ToHashSet( null );
                }

                return _testsToTargetHash;
            }
        }

        protected override string GetEventSummary()
        {
            if ( TestsToTarget == null )
            {
                return null;
            }

            return TestsToTarget.ToString();
        }
    }
}
