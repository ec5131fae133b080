/*
 * Holds one test's scheduling data: its model test, priority, risk contribution, expected
 * execution times, a prioritised flag and a performance tracker. Every property has a private
 * setter and is assigned only in the constructor, so the values stay fixed after creation.
 */
using System;
using nCrunch.Client.Model;
using nCrunch.Common.PerformanceTracking;

namespace nCrunch.Client.Processing
{
    public class QueuedTest
    {
        private bool _isPrioritised;
        private ModelTest _modelTest;
        private int _priority;
        private int _riskContribution;
        private TimeSpan _expectedExecutionTime;
        /// <summary>
        /// Kept apart from _expectedExecutionTime so the test's own time and its fixture's time can
        /// be read separately.
        /// </summary>
        private TimeSpan _expectedFixtureExecutionTime;
        private PerfTracker _perfTracker;

        /// <summary>
        /// Assigns through the private setters. No argument is checked, so a null modelTest or
        /// perfTracker is stored as it is.
        /// </summary>
        public QueuedTest(ModelTest modelTest, int priority, int riskContribution, TimeSpan expectedExecutionTime, TimeSpan expectedFixtureExecutionTime, bool isPrioritised, PerfTracker perfTracker)
        {
            ModelTest = modelTest;
            Priority = priority;
            RiskContribution = riskContribution;
            ExpectedExecutionTime = expectedExecutionTime;
            ExpectedFixtureExecutionTime = expectedFixtureExecutionTime;
            PerfTracker = perfTracker;
            IsPrioritised = isPrioritised;
        }

        /// <summary>
        /// Passed in by the creator and never recomputed here, so it does not have to agree with
        /// Priority.
        /// </summary>
        public bool IsPrioritised
        {
            get => _isPrioritised;
            private set => _isPrioritised = value;
        }

        public ModelTest ModelTest
        {
            get => _modelTest;
            private set => _modelTest = value;
        }

        public int Priority
        {
            get => _priority;
            private set => _priority = value;
        }

        public int RiskContribution
        {
            get => _riskContribution;
            private set => _riskContribution = value;
        }

        public TimeSpan ExpectedExecutionTime
        {
            get => _expectedExecutionTime;
            private set => _expectedExecutionTime = value;
        }

        public TimeSpan ExpectedFixtureExecutionTime
        {
            get => _expectedFixtureExecutionTime;
            private set => _expectedFixtureExecutionTime = value;
        }

        public PerfTracker PerfTracker
        {
            get => _perfTracker;
            private set => _perfTracker = value;
        }
    }
}
