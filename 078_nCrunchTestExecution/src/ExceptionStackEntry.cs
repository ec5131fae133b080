/*
 * Represents one frame of a parsed exception trace that belongs to a test: its message, source
 * file, member name, line and two level values. An entry does not change after construction.
 * Equals compares every field, GetHashCode XORs them and caches the result, and CompareTo orders
 * entries by a fixed sequence of fields so that sorted traces stay stable. The four reference
 * fields are marked for serialization caching. The cached hash is excluded from serialization.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class ExceptionStackEntry : IComparable
    {
        [CacheForSerialization]
        private readonly FilePath _codeMemberFilePath;
        [CacheForSerialization]
        private readonly string _message;
        [CacheForSerialization]
        private readonly string _classMemberName;
        [CacheForSerialization]
        private readonly TestName _testName;

        private readonly int _level;
        private readonly int _availableLevel;
        private readonly int _lineNumber;

        /// <summary>
        /// Null means the hash has not been computed yet. Because the field is not serialized, a
        /// deserialized entry computes its hash again on first use.
        /// </summary>
        [NonSerialized]
        private int? _hashCode;

        private ExceptionStackEntry()
        {
        }

        /// <summary>
        /// Only classMemberName is checked for null. The message, path and test name are stored
        /// exactly as given.
        /// </summary>
        public ExceptionStackEntry(string message, FilePath codeMemberFilePath, string classMemberName, int lineNumber, int level, int availableLevel, TestName testName)
        {
            if (classMemberName == null)
                throw new ArgumentNullException("classMemberName");

            _testName = testName;
            _level = level;
            _lineNumber = lineNumber;
            _codeMemberFilePath = codeMemberFilePath;
            _message = message;
            _classMemberName = classMemberName;
            _availableLevel = availableLevel;
        }

        public int LineNumber { get { return _lineNumber; } }
        public int LineIndex { get { return _lineNumber - 1; } }

        public FilePath CodeMemberFilePath { get { return _codeMemberFilePath; } }
        public int Level { get { return _level; } }
        public int AvailableLevel { get { return _availableLevel; } }
        public string Message { get { return _message; } }
        public string ClassMemberName { get { return _classMemberName; } }
        public TestName TestName { get { return _testName; } }

        public override bool Equals(object obj)
        {
            // A null argument, or one that is not an entry, goes to object.Equals, which compares
            // references and so returns false.
            if (obj == null)
                return base.Equals(obj);

            if (obj == this)
                return true;

            if (!(obj is ExceptionStackEntry))
                return base.Equals(obj);

            var eObj = (ExceptionStackEntry)obj;

            // The cached hash codes are compared too, but only when both entries have computed one.
            return (
                (eObj._hashCode == null || _hashCode == null || eObj._hashCode == _hashCode) &&
                (eObj._level == _level) &&
                (eObj._lineNumber == _lineNumber) &&
                (eObj._message == _message) &&
                (eObj._testName == _testName) &&
                (eObj._codeMemberFilePath == _codeMemberFilePath) &&
                (eObj._classMemberName == _classMemberName) &&
                (eObj._availableLevel == _availableLevel));
        }

        public override int GetHashCode()
        {
            // Computed on first call and then reused. This is sound because every field that feeds
            // the hash is readonly.
            if (_hashCode == null)
            {
                _hashCode =
                    (((_testName.GetHashCode() ^
                        _level.GetHashCode()) ^
                        _availableLevel.GetHashCode()) ^
                        _lineNumber.GetHashCode()) ^
                        _message.GetHashCode() ^
                        _classMemberName.GetHashCode();

                // A null path adds nothing to the hash, which matches Equals treating two null
                // paths as equal.
                if (_codeMemberFilePath != null)
                    _hashCode ^= _codeMemberFilePath.GetHashCode();
            }

            return _hashCode.Value;
        }

        public int CompareTo(object obj)
        {
            if (this == obj)
                return 0;

            // Null or a non-entry argument returns -1, so entries sort ahead of such objects.
            var entry = obj as ExceptionStackEntry;

            if (entry == null)
                return -1;

            // The order in which these comparisons are done is critical as it must produce a consistent sorting of test traces

            var testNameComp = _testName.CompareTo(entry._testName);
            if (testNameComp != 0)
                return testNameComp;

            var messageComp = _message.CompareTo(entry._message);
            if (messageComp != 0)
                return messageComp;

            var lineNumberComp = _lineNumber.CompareTo(entry._lineNumber);
            if (lineNumberComp != 0)
                return lineNumberComp;

            var levelComp = _level.CompareTo(entry._level);
            if (levelComp != 0)
                return levelComp;

            var availableLevelComp = _availableLevel.CompareTo(entry._availableLevel);
            if (availableLevelComp != 0)
                return availableLevelComp;

            var classMemberNameComp = _classMemberName.CompareTo(entry._classMemberName);
            if (classMemberNameComp != 0)
                return classMemberNameComp;

            // When exactly one side has a path, the entry without a path sorts first.
            if ((_codeMemberFilePath == null) != (entry._codeMemberFilePath == null))
                return _codeMemberFilePath == null ? -1 : 1;

            if (_codeMemberFilePath != null)
            {
                // Paths are compared through their AbsolutePath strings, using string.CompareTo,
                // which is culture-sensitive.
                var pathComp = _codeMemberFilePath.AbsolutePath.CompareTo(entry._codeMemberFilePath.AbsolutePath);

                if (pathComp != 0)
                    return pathComp;
            }

            // Every compared field matched, so the two entries hold the same place in the sort
            // order.
            return 0;
        }
    }
}
