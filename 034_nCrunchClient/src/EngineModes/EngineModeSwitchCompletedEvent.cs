/*
 * Carries the result of an engine mode switch through the shared event pipe. It holds the mode now
 * in effect and whether the test pipeline should be adjusted, and both values are fixed at
 * construction.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineModes
{
    public class EngineModeSwitchCompletedEvent : SharedEvent
    {
        private EngineMode newEngineMode;
        private bool pipelineModified;

        public EngineModeSwitchCompletedEvent(EngineMode newEngineMode, bool adjustTestPipeline)
        {
            NewEngineMode = newEngineMode;
            AdjustTestPipeline = adjustTestPipeline;
        }

        public EngineMode NewEngineMode
        {
            get { return newEngineMode; }
            private set { newEngineMode = value; }
        }

        /// <summary>
        /// Backed by the pipelineModified field and set only by the constructor.
        /// </summary>
        public bool AdjustTestPipeline
        {
            get { return pipelineModified; }
            private set { pipelineModified = value; }
        }

        /// <summary>
        /// The summary shows only the new mode's name and leaves out the pipeline flag.
        /// </summary>
        protected override string GetEventSummary()
        {
            return NewEngineMode.Name;
        }
    }
}
