/*
 * Records where MSpec class methods are declared in source, storing descriptions in the shared
 * ClassMethodData. A sequence point's document path is mapped to a code file id, and a
 * ClassMethodDescription is stored under the method's id. The same location is also offered to the
 * containing type's representative method id. DiscoveredSpecs is a public list that starts empty.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Compiler.CecilReflection;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSpec.Discovery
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

        /// <summary>
        /// Does nothing when the sequence point is null or its document path has no code file id.
        /// An existing entry under classMethodId is overwritten.
        /// </summary>
        private void storeLineReferenceUsingSequencePoint(ReflectedType type, ulong classMethodId, Mono.Cecil.Cil.SequencePoint sequencePoint, ulong hash, TransientClassMethodIdentifier methodIdentifier)
        {
            MemberId codeFileIdentifier;
            if (sequencePoint != null && _codeFileIdsByFilePath.TryGetValue(sequencePoint.Document.Url, out codeFileIdentifier))
            {
                _classMethodData.ClassMethodsById[classMethodId] = new ClassMethodDescription(codeFileIdentifier, sequencePoint.StartLine, hash, type.Id, methodIdentifier);
                ensureLineReferenceExistsForParentFixture(new ClassMethodDescription(codeFileIdentifier, sequencePoint.StartLine, hash, type.Id, methodIdentifier, true), type);
            }
        }

        private void ensureLineReferenceExistsForParentFixture(ClassMethodDescription description, ReflectedType type)
        {
            // The first description offered for a type wins, so later methods of the same type
            // leave the fixture's entry unchanged.
            var virtualMethodId = type.GetRepresentativeMethodId();
            if (!_classMethodData.ClassMethodsById.ContainsKey(virtualMethodId))
            {
                _classMethodData.ClassMethodsById[virtualMethodId] = description;
            }
        }
    }
}
