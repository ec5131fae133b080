/*
 * For each specification field that MSpecSpecFinder finds in a type, looks up the lambda method
 * assigned to the field and records a ClassMethodDescription holding the code file id and start
 * line of that method's first sequence point. Each entry is keyed by an id computed from the
 * type's full name and the field name. A second description is stored for the type itself under
 * its representative method id. All entries go into the ClassMethodData passed to the constructor,
 * which the caller keeps.
 */
using System.Collections.Generic;
using Mono.Cecil.Cil;
using nCrunch.Common;
using nCrunch.Compiler.CecilReflection;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSpec.Integration
{
	internal class MSpecClassMethodDescriptionLocator : IClassMethodDescriptionLocator
	{
		private ClassMethodData _classMethodData;
		private IDictionary<string, MemberId> _codeFileIdsByFilePath;
		public IList<TestName> DiscoveredSpecs = new List<TestName>();

		public MSpecClassMethodDescriptionLocator(ClassMethodData classMethodData, IDictionary<string, MemberId> codeFileIdsByFilePath)
		{
			_codeFileIdsByFilePath = codeFileIdsByFilePath;
			_classMethodData = classMethodData;
		}

		public void ExtractClassMemberDataFromType(ReflectedType type, bool hashAllMethods)
		{
			var specFinder = new MSpecSpecFinder();
			foreach (var spec in specFinder.FindSpecsForType(type))
			{
				// Fields with no assigned lambda method get no entry.
				var lambdaMethod = ((CecilField)spec.ApplicableField).GetRelevantMethodForAssignedLambdaExpression();
				if (lambdaMethod == null)
					continue;

				var classMethodId = ClassMethodSignature.ComputeId(type.FullName, spec.ApplicableField.Name, null);
				// With hashAllMethods false every entry carries a hash of 0.
				var hash = hashAllMethods ? lambdaMethod.Hash : 0UL;
				storeLineReferenceUsingSequencePoint(type, classMethodId, lambdaMethod.GetFirstSequencePointInMethod(), hash);
			}
		}

		private void storeLineReferenceUsingSequencePoint(ReflectedType type, ulong classMethodId, SequencePoint sequencePoint, ulong hash)
		{
			MemberId codeFileId;
			// Nothing is stored when the lambda has no sequence point or its document URL is not
			// in the file-id map.
			if (sequencePoint == null || !_codeFileIdsByFilePath.TryGetValue(sequencePoint.Document.Url, out codeFileId))
				return;

			_classMethodData.ClassMethodsById[classMethodId] = new ClassMethodDescription(codeFileId, sequencePoint.StartLine, hash, type.Id, false, false, false, false, false);
			// The fixture's copy matches the spec's entry except that its first bool flag is true.
			ensureLineReferenceExistsForParentFixture(new ClassMethodDescription(codeFileId, sequencePoint.StartLine, hash, type.Id, true, false, false, false, false), type);
		}

		private void ensureLineReferenceExistsForParentFixture(ClassMethodDescription description, ReflectedType type)
		{
			var fixtureMethodId = type.GetRepresentativeMethodId();
			// An existing entry is kept, so the first spec with a resolvable location sets the
			// fixture's line.
			if (!_classMethodData.ClassMethodsById.ContainsKey(fixtureMethodId))
				_classMethodData.ClassMethodsById[fixtureMethodId] = description;
		}
	}
}
