/*
 * Holds one exception stack entry raised by a test, together with its test name, message and
 * available level. The message and level are copied from the entry when the object is constructed.
 */
using System;
using nCrunch.Common;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.CodeCoverage
{
    [Serializable]
    public class InlineException
    {
        private readonly TestName _testName;
        private readonly int _level;
        private readonly string _message;
        private ExceptionStackEntry _entry;

        public InlineException(TestName testName, ExceptionStackEntry entry)
        {
            _message = entry.Message;
            _level = entry.AvailableLevel;
            _testName = testName;
            SetEntry(entry);
        }

        public ExceptionStackEntry Entry => _entry;

        private void SetEntry(ExceptionStackEntry e)
        {
            _entry = e;
        }

        public TestName TestName => _testName;

        public int Level => _level;

        public string Message => _message;

        /// <summary>
        /// Two instances match only when level, test name, message and entry all agree. The level
        /// and message come from the copies taken at construction, not from the current entry.
        /// </summary>
        public bool Matches(InlineException other)
        {
            return ((_level == other._level) && (_testName == other._testName)) && ((_message == other._message) && (Entry.Equals(other.Entry)));
        }
    }
}
