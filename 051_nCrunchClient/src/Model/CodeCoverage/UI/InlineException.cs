/*
 * Captures one exception stack entry observed for a test, keeping its message, level and test
 * name. Matches compares two such records field by field.
 */
using System;
using nCrunch.Common;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
    /// <summary>
    /// Serializable, so every field must itself be serializable for the binary formatter.
    /// </summary>
    [Serializable]
    public class InlineException
    {
        private readonly TestName _testName;
        private readonly int _level;
        private readonly string _message;

        public InlineException(TestName testName, ExceptionStackEntry entry)
        {
            _message = entry.Message;
            // Level is taken from the entry's AvailableLevel.
            _level = entry.AvailableLevel;
            _testName = testName;

            Entry = entry;
        }

        public ExceptionStackEntry Entry { get; private set; }

        public TestName TestName
        {
            get { return _testName; }
        }

        public int Level
        {
            get { return _level; }
        }

        public string Message
        {
            get { return _message; }
        }

        /// <summary>
        /// other must be non-null, since its fields are read directly. Entry equality falls to
        /// ExceptionStackEntry.Equals.
        /// </summary>
        public bool Matches(InlineException other)
        {
            return _level == other._level && _testName == other._testName && _message == other._message && Entry.Equals(other.Entry);
        }
    }
}
