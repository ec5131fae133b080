/*
 * Identifies a test by a fixture name and a test name, either of which may carry a parenthesised
 * parameter list. An id is built from the two parts, copied from another id, or made by splitting
 * a full dotted name at its last period outside parameters and quoted strings. Each constructor
 * then caches a hash code, and GetHashCode refreshes that cache when the process pointer size
 * differs. Equality, ordering and binary serialization use only the two names. An id with an empty
 * test name stands for the fixture itself, which TestFixtureId derives lazily and caches.
 */
using System;
using System.IO;
using nCrunch.Common.Serialization;

namespace nCrunch.Common
{
    [Serializable]
    public class TestId : IComparable, ISelfSerializable
    {
        private readonly string _fixtureName;
        private readonly string _testName;
        /// <summary>
        /// Always the fixture name, a period, then the test name, so a fixture id such as
        /// ("Ns.Fix", "") gives "Ns.Fix.".
        /// </summary>
        private readonly string _fullTestName;
        /// <summary>
        /// Cached result of ComputeAndCacheInternalHashCode, paired with the IntPtr.Size it was
        /// computed under, which is held in the next field.
        /// </summary>
        private int _hashCode;
        private int _hashCodeComputedWithIntSize;
        /// <summary>
        /// Filled lazily by TestFixtureId; neither the copy constructor nor Serialize carries it
        /// over.
        /// </summary>
        private TestId _fixtureId;

        /// <summary>
        /// Copies the two names and the full name but leaves the fixture id empty, so the copy
        /// builds its own on first use; the hash is recomputed rather than copied.
        /// </summary>
        public TestId(TestId testIdToCopy)
        {
            _fixtureName = testIdToCopy._fixtureName;
            _testName = testIdToCopy._testName;
            _fullTestName = testIdToCopy._fullTestName;
            ComputeAndCacheInternalHashCode();
        }

        /// <summary>
        /// Splits at the last period outside parentheses and quotes: "Ns.Fix(\"a.b\").Run(1.5)"
        /// gives fixture "Ns.Fix(\"a.b\")" and test "Run(1.5)". A string with no such period makes
        /// the fixture Substring throw ArgumentOutOfRangeException.
        /// </summary>
        public TestId(string testIdInStringForm)
        {
            _fixtureName = GetFixtureNameFromStringForm(testIdInStringForm);
            _testName = GetTestNameFromStringForm(testIdInStringForm);
            _fullTestName = _fixtureName + "." + _testName;
            ComputeAndCacheInternalHashCode();
        }

        public TestId(string fixtureName, string testName)
        {
            _fixtureName = fixtureName;
            _testName = testName;
            _fullTestName = _fixtureName + "." + _testName;
            ComputeAndCacheInternalHashCode();
        }

        /// <summary>
        /// Writes only the fixture and test names, in the order Deserialize reads them back; the
        /// constructor then rebuilds the full name and the hash.
        /// </summary>
        public void Serialize(BinaryWriter writer, BinarySerializer serializer)
        {
            serializer.SerializeCacheableString(writer, _fixtureName, false);
            serializer.SerializeCacheableString(writer, _testName, false);
        }

        public static TestId Deserialize(BinaryReader reader, BinarySerializer serializer)
        {
            return new TestId(
                serializer.DeserializeCacheableString(reader, false),
                serializer.DeserializeCacheableString(reader, false));
        }

        private void ComputeAndCacheInternalHashCode()
        {
            // XOR of the two string hashes, so swapping the fixture and test names yields the same
            // hash; Equals still tells such ids apart by comparing each name.
            _hashCode = _fixtureName.GetHashCode() ^ _testName.GetHashCode();
            _hashCodeComputedWithIntSize = IntPtr.Size;
        }

        /// <summary>
        /// Returns the index of the last period not inside parentheses or double quotes, or -1 if
        /// there is none. Without any '(' a plain LastIndexOf is enough; otherwise the scan tracks
        /// quote and parenthesis state and takes the character after a backslash literally.
        /// </summary>
        public static int GetLastPeriodIndexOutsideParameters(string testId)
        {
            var parenthesesIndex = testId.IndexOf('(');
            if (parenthesesIndex < 0)
                return testId.LastIndexOf('.');

            bool whitespace = false;
            bool inParam = false;
            bool inString = false;

            int lastPeriodIndex = -1;
            for (int index = 0; index < testId.Length; index++)
            {
                // A backslash flips the flag and skips itself, so the next character is not read
                // as a quote, parenthesis or period; two backslashes in a row cancel out.
                if (testId[index] == '\\')
                {
                    whitespace = !whitespace;
                    continue;
                }
                if (!whitespace)
                {
                    if (testId[index] == '"')
                    {
                        inString = !inString;
                    }
                    else if (!inString)
                    {
                        // Parentheses do not nest: any ')' ends the parameter state, so in
                        // "A(b(c).d)" the period before d is counted and 6 is returned.
                        if (testId[index] == ')')
                            inParam = false;
                        else if (testId[index] == '(')
                            inParam = true;
                        else if (!inParam && testId[index] == '.')
                            lastPeriodIndex = index;
                    }
                }
                // Clears the escape so it covers exactly one character.
                whitespace = false;
            }

            return lastPeriodIndex;
        }

        public static TestId CreateTestIdForFixture(string fixtureTypeName)
        {
            return new TestId(fixtureTypeName, "");
        }

        private static string GetFixtureNameFromStringForm(string fullTestName)
        {
            return fullTestName.Substring(0, GetLastPeriodIndexOutsideParameters(fullTestName));
        }

        private static string GetTestNameFromStringForm(string fullTestName)
        {
            var lastPeriodIndex = GetLastPeriodIndexOutsideParameters(fullTestName);
            // With an index of -1 this returns the whole string, so a name without a qualifying
            // period comes back unchanged.
            return fullTestName.Substring(lastPeriodIndex + 1, fullTestName.Length - lastPeriodIndex - 1);
        }

        private string StripOuterTextBeforeParameters(string propertyValue)
        {
            return propertyValue.GetAllTextBeforeSubstring("(");
        }

        public string FixtureNameWithParameters
        {
            get
            {
                return _fixtureName;
            }
        }

        public string FixtureTypeNameWithoutParameters
        {
            get
            {
                return StripOuterTextBeforeParameters(_fixtureName);
            }
        }

        /// <summary>
        /// Last segment of the fixture name, with its parameters: "Ns.Outer.Fix(1.5)" gives
        /// "Fix(1.5)".
        /// </summary>
        public string ShortFixtureTypeNameWithParameters
        {
            get
            {
                return GetTestNameFromStringForm(_fixtureName);
            }
        }

        public string TestNameWithParameters
        {
            get
            {
                return _testName;
            }
        }

        public string TestNameWithoutParameters
        {
            get
            {
                return StripOuterTextBeforeParameters(_testName);
            }
        }

        /// <summary>
        /// Takes everything before the last period of the parameter-free fixture type name, or null
        /// when that name has no period.
        /// </summary>
        public string GetNamespace()
        {
            var fixtureName = this.FixtureTypeNameWithoutParameters;
            var lastDotIndex = fixtureName.LastIndexOf('.');
            return lastDotIndex >= 0 ? fixtureName.Substring(0, lastDotIndex) : null;
        }

        /// <summary>
        /// Built once and cached. A fixture-level id returns itself, and any other id gets a new id
        /// with an empty test name, so "Ns.Fix.Run" maps to "Ns.Fix.".
        /// </summary>
        public TestId TestFixtureId
        {
            get
            {
                if (_fixtureId == null)
                {
                    if (IsFixtureTest)
                        _fixtureId = this;
                    else
                        _fixtureId = new TestId(_fixtureName, string.Empty);
                }
                return _fixtureId;
            }
        }

        public string FullTestName
        {
            get { return _fullTestName; }
        }

        /// <summary>
        /// Drops the namespace from the fixture part only: fixture "Ns.Sub.Fix" and test "Run" give
        /// "Fix.Run"; a fixture name with no period is used whole.
        /// </summary>
        public string ShortTestName
        {
            get
            {
                string shortFixtureName;

                var lastPeriodIndex = GetLastPeriodIndexOutsideParameters(_fixtureName);
                if (lastPeriodIndex >= 0) 
                    shortFixtureName = _fixtureName.Substring(lastPeriodIndex + 1, _fixtureName.Length - lastPeriodIndex - 1);
                else
                    shortFixtureName = _fixtureName;

                return shortFixtureName + "." + _testName;
            }
        }

        /// <see cref="object.ToString()" />
        public override string ToString()
        {
            return _fullTestName;
        }

        /// <see cref="object.Equals(object)" />
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null)
                return false;

            if (obj is TestId)
            {
                var objTestId = (TestId)obj;
                // The cached hash comparison is a quick reject before the ordinal string
                // comparisons; two ids are equal only when both names match exactly.
                if (objTestId.GetHashCode() == this.GetHashCode())
                {
                    if (objTestId._fixtureName == _fixtureName)
                        return objTestId._testName == this._testName;
                }
                return false;
            }

            return false;
        }

        public bool Equals(TestId obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null)
                return false;

            return obj.GetHashCode() == GetHashCode() && obj._fixtureName == _fixtureName && obj._testName == _testName;
        }

        /// <summary>
        /// Two nulls are equal and one null is not; otherwise the check defers to Equals(TestId).
        /// </summary>
        public static bool operator ==(TestId objectA, TestId objectB)
        {
            if (ReferenceEquals(objectA, null))
                return ReferenceEquals(objectB, null);

            if (ReferenceEquals(objectB, null))
                return false;

            return objectA.Equals(objectB);
        }

        public static bool operator !=(TestId objectA, TestId objectB)
        {
            return !(objectA == objectB);
        }

        /// <see cref="object.GetHashCode()" />
        public override int GetHashCode()
        {
            // Recomputes when the cached hash was made under another pointer size, as when a
            // [Serializable] copy made in a process of different bitness is restored without
            // running a constructor; string hash codes can differ between such processes.
            if (_hashCodeComputedWithIntSize != IntPtr.Size)
                ComputeAndCacheInternalHashCode();
            return _hashCode; 
        }

        /// <see cref="IComparable.CompareTo(object)" />
        public int CompareTo(object obj)
        {
            // A null or non-TestId argument makes this id sort first.
            if (obj == null)
                return -1;

            var otherTestId = obj as TestId;
            if (otherTestId == null)
                return -1;

            // Orders by fixture name, then by test name, so tests group under their fixture, and
            // the fixture's own id, with its empty test name, comes before them.
            var fixtureComparison = _fixtureName.CompareTo(otherTestId._fixtureName);
            if (fixtureComparison != 0)
                return fixtureComparison;

            return _testName.CompareTo(otherTestId._testName);
        }

        /// <summary>
        /// An empty test name marks a fixture-level id, as made by CreateTestIdForFixture and
        /// TestFixtureId.
        /// </summary>
        public bool IsFixtureTest
        {
            get { return _testName == string.Empty; }
        }
    }
}
