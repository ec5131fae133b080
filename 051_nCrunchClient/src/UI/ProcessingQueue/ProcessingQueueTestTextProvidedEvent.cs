/*
 * Reply to a test text request, carrying the test name and its trace output. The text is empty
 * when the test or its execution output is missing.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.ProcessingQueue
{
    public class ProcessingQueueTestTextProvidedEvent : SharedEvent
    {
        public ProcessingQueueTestTextProvidedEvent(TestName test, string text)
        {
            Test = test;
            Text = text;
        }

        public TestName Test
        {
            get;
            private set;
        }

        public string Text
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
