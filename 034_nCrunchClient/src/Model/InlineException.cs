/*
 * Pairs a test with one exception stack entry, copying the entry's message and available level
 * into read-only fields at construction.
 */
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    public class InlineException
    {
        private readonly UITest _test;
        private readonly int _level;
        private readonly string _message;
        /// <summary>
        /// Assigned only once, in the constructor, through Entry's private setter; Message and
        /// Level are copies taken at that moment.
        /// </summary>
        private ExceptionStackEntry _entry;

        public InlineException(UITest test, ExceptionStackEntry entry)
        {
            _message = entry.Message;
            _level = entry.AvailableLevel;
            _test = test;
            this.Entry = entry;
        }

        public ExceptionStackEntry Entry
        {
            get { return _entry; }
            private set { _entry = value; }
        }

        public UITest Test
        {
            get { return _test; }
        }

        public int Level
        {
            get { return _level; }
        }

        public string Message
        {
            get { return _message; }
        }
    }
}
