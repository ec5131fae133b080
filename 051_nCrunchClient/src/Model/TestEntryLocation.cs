/*
 * Records where a test's entry point sits inside a code member: the member, a zero-based line
 * index and the member version that the index refers to. The constructor takes a one-based line
 * number and stores it as an index, and LineNumber adds the one back. MapToLatestVersion asks the
 * member's line tracker to carry the index forward to the member's current version and then adopts
 * that version; MappedLineIndex runs this mapping before it reads the index. Serialization stores
 * only the member and the index. Equality and hashing use member, index and version together, so
 * remapping changes both.
 */
using System;
using nCrunch.Common.Serialization;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    public class TestEntryLocation : ISelfSerializable
    {
        private ModelCodeMember _modelCodeMember;
        private int _lineIndex;
        private int _codeMemberVersion;

        public TestEntryLocation(ModelCodeMember modelCodeMember, int codeMemberVersion, int lineNumber)
        {
            _codeMemberVersion = codeMemberVersion;
            _modelCodeMember = modelCodeMember;
            // A line number of 10 is stored as index 9, and LineNumber turns it back into 10.
            _lineIndex = lineNumber - 1;
        }

        public void Serialize(SerializationContext context)
        {
            context.Serializer.SerializeKnownType<ModelCodeMember>(context, _modelCodeMember, true, false);
            // The version is not written, so a round trip keeps only the member and the index.
            context.Writer.Write(_lineIndex);
        }

        public void Deserialize(DeserializationContext context)
        {
            _modelCodeMember = context.Serializer.DeserializeKnownType<ModelCodeMember>(context, true, false);
            _lineIndex = context.Reader.ReadInt32();
            // Because the stream holds no version, every restored location counts as version 1,
            // and any later mapping starts from version 1.
            _codeMemberVersion = 1;
        }

        public ModelCodeMember ModelCodeMember
        {
            get { return _modelCodeMember; }
        }

        public int CodeMemberVersion
        {
            get { return _codeMemberVersion; }
        }

        public int LineNumber
        {
            get { return _lineIndex + 1; }
        }

        public int LineIndex
        {
            get { return _lineIndex; }
        }

        public int MappedLineIndex
        {
            get
            {
                // Reading this property can change the stored index and version, and with them the
                // results of Equals and GetHashCode.
                MapToLatestVersion();

                return LineIndex;
            }
		}

        public bool CanMapToLatestVersion()
        {
            // Lets a caller check whether the tracker can still map from the stored version before
            // MapToLatestVersion relies on it.
            return ModelCodeMember.CodeMember.LineTracker.CanMapFromVersion(CodeMemberVersion);
        }

        public void MapToLatestVersion()
        {
            var latestCodeMemberVersion = ModelCodeMember.CodeMember.Version;
			// Mapping only moves forward: for example, stored version 3, member at version 5 and
			// index 12 ask the tracker to carry index 12 from 3 to 5, and the version becomes 5.
			// An equal or higher stored version leaves everything as it is.
			if ( _codeMemberVersion < latestCodeMemberVersion )
			{
				_lineIndex = ModelCodeMember.CodeMember.LineTracker.UpdateLineToSpecificVersion(
					_codeMemberVersion, latestCodeMemberVersion, LineIndex);
				_codeMemberVersion = latestCodeMemberVersion;
			}
		}

        public override bool Equals(object obj)
        {
	        if (obj == null)
	        {
		        return false;
	        }

	        if (ReferenceEquals(this, obj))
	        {
		        return true;
	        }

	        // The exact runtime type must match, so a derived instance never equals a base one
	        // even when the fields agree.
	        if (obj.GetType() != GetType())
	        {
		        return false;
	        }

	        return Equals((TestEntryLocation) obj);
        }

        public static bool operator == ( TestEntryLocation objectA, TestEntryLocation objectB )
        {
			// Two null references are equal; exactly one null is not.
			if ( ReferenceEquals( objectA, null ) )
			{
				return ReferenceEquals( objectB, null );
			}

			if ( ReferenceEquals( objectB, null ) )
			{
				return false;
			}

			return objectA.Equals( objectB );
		}

		public static bool operator != ( TestEntryLocation objectA, TestEntryLocation objectB )
		{
			return !( objectA == objectB );
		}

        protected bool Equals(TestEntryLocation other)
        {
	        return Equals(_modelCodeMember, other._modelCodeMember) && _lineIndex == other._lineIndex && _codeMemberVersion == other._codeMemberVersion;
        }

        public override int GetHashCode()
        {
	        // Mixes member hash, index and version with the multiplier 397 and XOR, matching the
	        // three fields that Equals compares.
	        return ((_modelCodeMember != null ? _modelCodeMember.GetHashCode() : 0) * 397 ^ _lineIndex) * 397 ^ _codeMemberVersion;
        }
    }
}
