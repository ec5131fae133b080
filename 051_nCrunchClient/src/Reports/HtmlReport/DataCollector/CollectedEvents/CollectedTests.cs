/*
 * List-backed collection of CollectedTest that supports Add, AddRange and enumeration over the
 * live list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public class CollectedTests : IEnumerable<CollectedTest>
    {
        private readonly List<CollectedTest> _collectedTests;

        public CollectedTests()
        {
            _collectedTests = new List<CollectedTest>();
        }

        public void Add(CollectedTest test)
        {
            _collectedTests.Add(test);
        }

        /// <summary>
        /// True when any test has IsPassing false; an empty collection gives false.
        /// </summary>
        public bool HasFailingTest 
        { 
            get 
            {
                return _collectedTests.Any(t => t.IsPassing == false);
            }
        }

        /// <summary>
        /// Returns the inner list's enumerator, so adding during enumeration makes the next step
        /// throw InvalidOperationException.
        /// </summary>
        public IEnumerator<CollectedTest> GetEnumerator()
        {
            return _collectedTests.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void AddRange(IEnumerable<CollectedTest> collectedTests)
        {
            _collectedTests.AddRange(collectedTests);
        }
    }
}
