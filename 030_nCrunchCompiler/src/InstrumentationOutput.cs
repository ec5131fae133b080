using System;
using System.Collections.Generic;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.TestExecution;

namespace nCrunch.Compiler
{
    /// <summary>
    /// What instrumentation records about a component: per coverage marker (one per source line of
    /// the component) whether it is instrumented and the method it belongs to, the classes whose
    /// construction is tracked, and the runtime data inspection structure.
    /// </summary>
    [Serializable]
    public class InstrumentationOutput
    {
        private readonly Dictionary<ulong, int> _classIndexesByClassId = new Dictionary<ulong, int>();

        public InstrumentationOutput(int numberOfLines)
        {
            SourceLines = new bool[numberOfLines];
            ClassMethodIds = new ulong[numberOfLines];
            ClassIds = new List<ulong>();
        }

        public bool[] SourceLines { get; private set; }

        public ulong[] ClassMethodIds { get; private set; }

        public List<ulong> ClassIds { get; private set; }

        public RdiComponentStructure RdiStructure { get; set; }

        /// <summary>
        /// How runtime data inspection shows values of each type of the assembly.
        /// </summary>
        public RdiTypeHandlingStrategyIndex RdiTypeHandlingStrategies { get; set; }

        /// <summary>
        /// The index the class is marked with at runtime; a class is listed once.
        /// </summary>
        public uint AddClassReturningListIndex(ulong classId)
        {
            int index;
            if (!_classIndexesByClassId.TryGetValue(classId, out index))
            {
                index = ClassIds.Count;
                ClassIds.Add(classId);
                _classIndexesByClassId[classId] = index;
            }

            return (uint) index;
        }
    }
}
