using System;
using nCrunch.Common.Serialization;

namespace nCrunch.Common
{
    /// <summary>
    /// Identifies a test or fixture within its project: the fixture name and test name as the
    /// framework gives them (parameters included), plus the capability and dimension the test was
    /// split by, if any. A fixture is a TestName with an empty test name. Equality and ordering use
    /// every part, ordinally; the project name compares ignoring case as elsewhere.
    /// </summary>
    [Serializable]
    public class TestName : IComparable<TestName>, IComparable, ISelfSerializable
    {
        private ComponentUniqueName _componentUniqueName;
        private string _fixtureName;
        private string _testName;
        private string _distributedCapability;
        private string _duplicatedDimension;
        [NonSerialized]
        private TestName _fixture;

        /// <summary>
        /// Used only by deserialization.
        /// </summary>
        private TestName()
        {
        }

        private TestName(ComponentUniqueName componentUniqueName, string fixtureName, string testName, string distributedCapability, string duplicatedDimension)
        {
            _componentUniqueName = componentUniqueName;
            _fixtureName = fixtureName ?? string.Empty;
            _testName = testName ?? string.Empty;
            _distributedCapability = distributedCapability;
            _duplicatedDimension = duplicatedDimension;
        }

        /// <summary>
        /// Creates names for the tests of one project.
        /// </summary>
        public class Factory
        {
            private readonly ComponentUniqueName _componentUniqueName;

            public Factory(ComponentUniqueName componentUniqueName)
            {
                _componentUniqueName = componentUniqueName;
            }

            public TestName CreateTestName(string fixtureName, string testName, string distributedCapability = null, string duplicatedDimension = null)
            {
                return new TestName(_componentUniqueName, fixtureName, testName, distributedCapability, duplicatedDimension);
            }

            public TestName CreateFixtureTestName(string fixtureName, string distributedCapability = null, string duplicatedDimension = null)
            {
                return new TestName(_componentUniqueName, fixtureName, string.Empty, distributedCapability, duplicatedDimension);
            }
        }

        public void Serialize(SerializationContext context)
        {
            context.Serializer.SerializeKnownType<ComponentUniqueName>(context, _componentUniqueName);
            context.Serializer.SerializeCacheableString(context, _fixtureName, true);
            context.Serializer.SerializeCacheableString(context, _testName, false);
            context.Serializer.SerializeCacheableString(context, _distributedCapability, true);
            context.Serializer.SerializeCacheableString(context, _duplicatedDimension, true);
        }

        public void Deserialize(DeserializationContext context)
        {
            _componentUniqueName = context.Serializer.DeserializeKnownType<ComponentUniqueName>(context);
            _fixtureName = context.Serializer.DeserializeCacheableString(context, true);
            _testName = context.Serializer.DeserializeCacheableString(context, false);
            _distributedCapability = context.Serializer.DeserializeCacheableString(context, true);
            _duplicatedDimension = context.Serializer.DeserializeCacheableString(context, true);
        }

        public ComponentUniqueName ComponentUniqueName
        {
            get { return _componentUniqueName; }
        }

        public bool IsFixtureTest
        {
            get { return _testName.Length == 0; }
        }

        /// <summary>
        /// The fixture this test belongs to, split by the same capability and dimension; a fixture
        /// returns itself.
        /// </summary>
        public TestName TestFixtureName
        {
            get
            {
                if (_fixture == null)
                    _fixture = IsFixtureTest ? this : new TestName(_componentUniqueName, _fixtureName, string.Empty, _distributedCapability, _duplicatedDimension);

                return _fixture;
            }
        }

        public string FixtureNameWithParameters
        {
            get { return _fixtureName; }
        }

        public string FixtureName
        {
            get { return _fixtureName; }
        }

        public string FixtureTypeNameWithoutParameters
        {
            get { return _fixtureName.GetAllTextBeforeSubstring("("); }
        }

        /// <summary>
        /// The fixture name after its namespace, parameters kept: A.B.Fixture(1.5) gives
        /// Fixture(1.5).
        /// </summary>
        public string ShortFixtureTypeNameWithParameters
        {
            get { return GetTextAfterLastPeriodOutsideParameters(_fixtureName); }
        }

        public string TestNameWithParameters
        {
            get { return _testName; }
        }

        public string TestNameWithoutParameters
        {
            get { return _testName.GetAllTextBeforeSubstring("("); }
        }

        /// <summary>
        /// The fixture type's namespace, or null when it has none.
        /// </summary>
        public string GetNamespace()
        {
            var fixtureTypeName = FixtureTypeNameWithoutParameters;
            var lastPeriodIndex = fixtureTypeName.LastIndexOf('.');
            return lastPeriodIndex >= 0 ? fixtureTypeName.Substring(0, lastPeriodIndex) : null;
        }

        /// <summary>
        /// Fixture.Test for a test, the fixture name alone for a fixture.
        /// </summary>
        public string FullName
        {
            get { return IsFixtureTest ? _fixtureName : _fixtureName + "." + _testName; }
        }

        public string FullTestName
        {
            get { return FullName; }
        }

        public string DistributedCapability
        {
            get { return _distributedCapability; }
        }

        public string DuplicatedDimension
        {
            get { return _duplicatedDimension; }
        }

        /// <summary>
        /// Unique across the solution: the project name, the full name and any split, e.g.
        /// "Tests\Tests.csproj|Ns.Fixture.Test[Windows][x64]".
        /// </summary>
        public string UniqueId
        {
            get
            {
                var id = _componentUniqueName + "|" + FullName;

                if (_distributedCapability != null)
                    id += "[" + _distributedCapability + "]";

                if (_duplicatedDimension != null)
                    id += "[" + _duplicatedDimension + "]";

                return id;
            }
        }

        public void AddToHash(ref FNV64 hash)
        {
            _componentUniqueName.AddToHash(ref hash);
            hash.AddToHash(_fixtureName);
            hash.AddToHash(_testName);
            hash.AddToHash(_distributedCapability);
            hash.AddToHash(_duplicatedDimension);
        }

        /// <summary>
        /// Index of the last period that is outside quotes and parameter lists, or -1. A backslash
        /// escapes the character after it, so NS.Fixture.Test("a.b") splits after Fixture.
        /// </summary>
        public static int GetLastPeriodIndexOutsideParameters(string name)
        {
            if (name.IndexOf('(') < 0)
                return name.LastIndexOf('.');

            var escaped = false;
            var inParameters = false;
            var inString = false;
            var lastPeriodIndex = -1;

            for (var index = 0; index < name.Length; index++)
            {
                var c = name[index];

                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (c == '\\')
                    escaped = true;
                else if (c == '"')
                    inString = !inString;
                else if (!inString)
                {
                    if (c == '(')
                        inParameters = true;
                    else if (c == ')')
                        inParameters = false;
                    else if (!inParameters && c == '.')
                        lastPeriodIndex = index;
                }
            }

            return lastPeriodIndex;
        }

        public static string GetTextAfterLastPeriodOutsideParameters(string name)
        {
            return name.Substring(GetLastPeriodIndexOutsideParameters(name) + 1);
        }

        public override string ToString()
        {
            return FullName;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            var other = obj as TestName;
            if (ReferenceEquals(other, null))
                return false;

            return _testName == other._testName &&
                   _fixtureName == other._fixtureName &&
                   _distributedCapability == other._distributedCapability &&
                   _duplicatedDimension == other._duplicatedDimension &&
                   _componentUniqueName == other._componentUniqueName;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = _fixtureName.GetHashCode() * 397 ^ _testName.GetHashCode();
                hashCode = hashCode * 397 ^ (_distributedCapability?.GetHashCode() ?? 0);
                hashCode = hashCode * 397 ^ (_duplicatedDimension?.GetHashCode() ?? 0);
                return hashCode * 397 ^ _componentUniqueName.GetHashCode();
            }
        }

        public static bool operator ==(TestName nameA, TestName nameB)
        {
            if (ReferenceEquals(nameA, null))
                return ReferenceEquals(nameB, null);

            return nameA.Equals(nameB);
        }

        public static bool operator !=(TestName nameA, TestName nameB)
        {
            return !(nameA == nameB);
        }

        /// <summary>
        /// Orders by fixture, then test, so a fixture comes straight before its tests and the tests
        /// of one fixture sit together; the split and the project decide the rest.
        /// </summary>
        public int CompareTo(TestName other)
        {
            if (ReferenceEquals(other, null))
                return 1;

            var comparison = string.CompareOrdinal(_fixtureName, other._fixtureName);
            if (comparison == 0)
                comparison = string.CompareOrdinal(_distributedCapability, other._distributedCapability);
            if (comparison == 0)
                comparison = string.CompareOrdinal(_duplicatedDimension, other._duplicatedDimension);
            if (comparison == 0)
                comparison = string.CompareOrdinal(_testName, other._testName);
            if (comparison == 0)
                comparison = _componentUniqueName.CompareTo(other._componentUniqueName);

            return comparison;
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as TestName);
        }
    }
}
