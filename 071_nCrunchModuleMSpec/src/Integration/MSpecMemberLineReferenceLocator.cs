/*
 * Finds where each MSpec spec field in a reflected type starts in source and records it in a
 * dictionary the caller supplies. For each spec, the first sequence point in its relevant method
 * gives the file and line, and the file path is mapped to a code file id. The enclosing type also
 * gets a line reference if it lacks one.
 */
using System.Collections.Generic;
using Mono.Cecil.Cil;
using nCrunch.Common;
using nCrunch.Reflection;
using nCrunch.Reflection.Cecil;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;

namespace nCrunch.Module.MSpec.Integration
{
	class MSpecMemberLineReferenceLocator : IMemberLineReferenceLocator
	{
		private IDictionary<ClassMemberIdentifier, MemberLineReference> _memberLineReferences;
		private IDictionary<string, MemberId> _codeFileIdsByFilePath;
		public IList<TestName> DiscoveredSpecs = new List<TestName>();

		public MSpecMemberLineReferenceLocator(IDictionary<ClassMemberIdentifier, MemberLineReference> memberLineReferences, IDictionary<string, MemberId> codeFileIdsByFilePath)
		{
			_codeFileIdsByFilePath = codeFileIdsByFilePath;
			_memberLineReferences = memberLineReferences;
		}

		public void LocateMemberLineReferencesInType(ReflectedType type)
		{
			var specFinder = new MSpecSpecFinder();

			foreach (var spec in specFinder.FindSpecsForType(type))
			{
				storeLineReferenceUsingSequencePoint(type, ClassMemberIdentifier.CreateForMember(type.FullName, spec.ApplicableField.Name), ((CecilField)spec.ApplicableField).GetFirstSequencePointInRelevantMethod());
			}
		}

		private void storeLineReferenceUsingSequencePoint(ReflectedType type, ClassMemberIdentifier classMember, SequencePoint sequencePoint)
		{
			MemberId sourceFileId;

			// A spec with no sequence point, or whose document path has no code file id, is
			// skipped without a reference.
			if (sequencePoint != null && _codeFileIdsByFilePath.TryGetValue(sequencePoint.Document.Url, out sourceFileId))
			{
				var lineReference = new MemberLineReference
				{
					LineNumber = sequencePoint.StartLine,
					SnapshotComponentMemberId = sourceFileId
				};

				// An existing reference for the same member is overwritten.
				_memberLineReferences[classMember] = lineReference;
				ensureLineReferenceExistsForParentFixture(lineReference, type);
			}
		}

		private void ensureLineReferenceExistsForParentFixture(MemberLineReference lineReference, ReflectedType type)
		{
			var parentFixtureIdentifier = type.GetMemberIdentifier();
			// Only the first reference stored for a type is kept, so the type's line comes from
			// whichever spec is processed first.
			if (!_memberLineReferences.ContainsKey(parentFixtureIdentifier))
			{
				_memberLineReferences[parentFixtureIdentifier] = lineReference;
			}
		}
	}
}
