/*
 * Bundles everything needed to emit one data-value log later, including a callback that appends
 * the instructions to run before the log. This lets the decision to log and the emission of the
 * log happen at different points. Properties are set only by the constructor.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.Utility;
using System;

namespace nCrunch.Compiler.StaticManipulation.InstrumentationConcerns
{
    public struct SuspendedArgumentLogOperation
    {
        public SuspendedArgumentLogOperation(
           CilNullTerminatedString dataPointName,
           ElementType dataValueType,
           ulong hash,
           LoggedDataValueResolvedSignature resolvedSignature,
           bool logWithReturn,
           Action addPreLogInstructions)
        {
            DataPointName = dataPointName;
            DataValueType = dataValueType;
            Hash = hash;
            ResolvedSignature = resolvedSignature;
            AddPreLogInstructions = addPreLogInstructions;
            LogWithReturn = logWithReturn;
        }

        public CilNullTerminatedString DataPointName { get; private set; }
        public ElementType DataValueType { get; private set; }
        public ulong Hash { get; private set; }
        public LoggedDataValueResolvedSignature ResolvedSignature { get; private set; }
        public bool LogWithReturn { get; private set; }
        /// <summary>
        /// Because this is a delegate, any state it captures is shared by every copy of this
        /// struct.
        /// </summary>
        public Action AddPreLogInstructions { get; private set; }
    }
}
