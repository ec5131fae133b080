/*
 * Asks for the trace output of one test by name. The synchroniser answers with a
 * ProcessingQueueTestTextProvidedEvent for the same test.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.ProcessingQueue
{
    public class ProcessingQueueTestTextRequestedEvent : SharedEvent
    {
        public ProcessingQueueTestTextRequestedEvent(TestName test)
        {
            Test = test;
        }

        public TestName Test
        {
            get;
            private set;
        }

        protected override string GetEventSummary()
        {
            return Test.ToString();
        }
    }
}
