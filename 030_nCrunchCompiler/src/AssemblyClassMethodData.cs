using System;
using System.Collections.Generic;
using nCrunch.TestExecution;

namespace nCrunch.Compiler
{
    /// <summary>
    /// The methods found in a built assembly, by class method id, with the hash of all of the
    /// assembly's IL. Impact detection compares these between builds.
    /// </summary>
    [Serializable]
    public class AssemblyClassMethodData
    {
        [NonSerialized]
        private Dictionary<MemberLine, List<ulong>> _classMethodIdsByFirstLine;

        [NonSerialized]
        private Dictionary<TransientClassMethodIdentifier, ClassMethodDescription> _descriptionsByTransientIdentifier;

        public AssemblyClassMethodData(Dictionary<ulong, ClassMethodDescription> descriptionsByClassMethodId, ulong totalHashOfAllIL)
        {
            DescriptionsByClassMethodId = descriptionsByClassMethodId;
            TotalHashOfAllIL = totalHashOfAllIL;
        }

        public Dictionary<ulong, ClassMethodDescription> DescriptionsByClassMethodId { get; private set; }

        public ulong TotalHashOfAllIL { get; private set; }

        /// <summary>
        /// Null when the assembly has no method with the id.
        /// </summary>
        public ClassMethodDescription GetClassMethodDescriptionUsingMethodId(ulong classMethodId)
        {
            ClassMethodDescription description;
            return DescriptionsByClassMethodId.TryGetValue(classMethodId, out description) ? description : null;
        }

        /// <summary>
        /// Finds a method by its identity in the loaded assembly (as test discovery reports it).
        /// Entries standing for a class or an inherited method share a declared method's
        /// identifier, so only declared methods are looked up. Null when there is none.
        /// </summary>
        public ClassMethodDescription GetClassMethodDescriptionUsingTransientMethodIdentifier(TransientClassMethodIdentifier methodIdentifier)
        {
            if (_descriptionsByTransientIdentifier == null)
            {
                var index = new Dictionary<TransientClassMethodIdentifier, ClassMethodDescription>();
                foreach (var description in DescriptionsByClassMethodId.Values)
                    if (description.IsPhysicallyExistingInStaticCode)
                        index[description.MethodIdentifier] = description;

                _descriptionsByTransientIdentifier = index;
            }

            ClassMethodDescription result;
            return _descriptionsByTransientIdentifier.TryGetValue(methodIdentifier, out result) ? result : null;
        }

        /// <summary>
        /// Adds the ids of the methods whose first line is the given line of the code file.
        /// </summary>
        public void GetClassMethodsStartingOnLine(MemberId codeFileId, int lineNumber, ISet<ulong> classMethodIds)
        {
            if (_classMethodIdsByFirstLine == null)
            {
                var index = new Dictionary<MemberLine, List<ulong>>();
                foreach (var description in DescriptionsByClassMethodId)
                {
                    List<ulong> ids;
                    if (!index.TryGetValue(description.Value.FirstLineOfMethod, out ids))
                        index[description.Value.FirstLineOfMethod] = ids = new List<ulong>();
                    ids.Add(description.Key);
                }

                _classMethodIdsByFirstLine = index;
            }

            List<ulong> classMethodIdsOnLine;
            if (_classMethodIdsByFirstLine.TryGetValue(new MemberLine(codeFileId, lineNumber), out classMethodIdsOnLine))
                classMethodIds.UnionWith(classMethodIdsOnLine);
        }
    }
}
