/*
 * Imports the runtime listener methods that instrumented code calls and keeps their metadata
 * tokens so they can be emitted later. The constructor asks the build platform for the listener
 * types that apply to the given context. It finds each method by name on either the coverage
 * listener type or the RDI listener type, adds a method reference for it to the manipulation
 * operation, and stores the resulting token in a public field. The instrumentation concerns reach
 * these fields through context.ImportedRuntimeAssembly and use them as call operands. The two
 * runtime-async tokens are imported only when instrumentRuntimeAsync is true.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.StaticManipulation
{
    /// <summary>
    /// Holds one uint token per imported method. The constructor assigns every field except the
    /// runtime-async pair, and any field it does not assign keeps the default value 0.
    /// </summary>
    public class ImportedNCrunchRuntimeAssembly
    {
        /// <summary>
        /// The fields from here through EnsureCpuAffinityAssignedToken are filled from the coverage
        /// listener type; all later fields come from the RDI listener type.
        /// </summary>
        public uint MarkCodeCoverageMethodToken;
        public uint MarkTestLineStartMethodToken;
        public uint MarkTestLineEndMethodToken;
        public uint MarkTestLineStartWithControlFlowMethodToken;
        public uint MarkTestLineEndWithControlFlowMethodToken;
        public uint MarkClassInstanceConstructedMethodToken;
        /// <summary>
        /// EnsureStackSpaceExists and EnsureCpuAffinityAssigned are also taken from the coverage
        /// listener type, alongside the marking methods.
        /// </summary>
        public uint EnsureStackSpaceExistsToken;
        public uint EnsureCpuAffinityAssignedToken;
        /// <summary>
        /// Several fields, this one included, have no Token suffix in their names but hold method
        /// reference tokens just like the suffixed ones.
        /// </summary>
        public uint LogDiagnostic;
        /// <summary>
        /// The state machine entry, inner scope entry, completion and exit tokens are imported on
        /// every construction, unlike the runtime-async pair below them.
        /// </summary>
        public uint LogStateMachineEntryToken;
        public uint LogStateMachineInnerScopeEntryToken;
        public uint LogStateMachineCompletion;
        public uint LogStateMachineExitToken;
        /// <summary>
        /// This token and the resume token stay 0 unless the constructor ran with
        /// instrumentRuntimeAsync set, so any code that emits a call with them depends on that flag
        /// having been passed.
        /// </summary>
        public uint LogRuntimeAsyncPauseToken;
        public uint LogRuntimeAsyncResumeToken;
        public uint LogOuterScopeEntryToken;
        public uint LogOuterScopeExitToken;
        public uint LogInnerScopeEntryToken;
        public uint LogMethodCallToken;
        /// <summary>
        /// The Log fields and the LogWithReturn fields form two parallel sets of fifteen, one field
        /// per logged type in the same order: Boolean, SByte, Byte, Short, UShort, Int, UInt, Long,
        /// ULong, Float, Double, Char, String, Object and Custom.
        /// </summary>
        public uint LogBoolean;
        public uint LogSByte;
        public uint LogByte;
        public uint LogShort;
        public uint LogUShort;
        public uint LogInt;
        public uint LogUInt;
        public uint LogLong;
        public uint LogULong;
        public uint LogFloat;
        public uint LogDouble;
        public uint LogChar;
        public uint LogString;
        public uint LogObject;
        public uint LogCustom;
        public uint LogWithReturnBoolean;
        public uint LogWithReturnSByte;
        public uint LogWithReturnByte;
        public uint LogWithReturnShort;
        public uint LogWithReturnUShort;
        public uint LogWithReturnInt;
        public uint LogWithReturnUInt;
        public uint LogWithReturnLong;
        public uint LogWithReturnULong;
        public uint LogWithReturnFloat;
        public uint LogWithReturnDouble;
        public uint LogWithReturnChar;
        public uint LogWithReturnString;
        public uint LogWithReturnObject;
        public uint LogWithReturnCustom;

        /// <summary>
        /// Every lookup adds a new method reference to manipulationOperation, and metadata tokens
        /// are scoped to a single module, so an instance belongs with the operation it was built
        /// from. instrumentRuntimeAsync defaults to false, which leaves the two runtime-async
        /// tokens unimported.
        /// </summary>
        public ImportedNCrunchRuntimeAssembly(CilContext context, CilManipulationOperation manipulationOperation, IBuildPlatformType platformType, bool instrumentRuntimeAsync = false)
        {
            // The method names below are fixed strings, so whichever listener types the platform
            // returns here must expose methods with exactly those names.
            var listenerTypes = platformType.GetEventListenerTypesForInstrumentation(context);

            // Each assignment chains the same three steps: look up the method by name on the
            // listener type, add a reference for it to the operation, and keep only the
            // reference's Token.
            MarkCodeCoverageMethodToken = manipulationOperation.AddMethodReference(listenerTypes.CoverageEventListenerType.FindMethodWithName("NCrunchMarkCodeCoverage")).Token;
            MarkTestLineStartMethodToken = manipulationOperation.AddMethodReference(listenerTypes.CoverageEventListenerType.FindMethodWithName("NCrunchMarkTestLineStart")).Token;
            MarkTestLineEndMethodToken = manipulationOperation.AddMethodReference(listenerTypes.CoverageEventListenerType.FindMethodWithName("NCrunchMarkTestLineEnd")).Token;
            MarkTestLineStartWithControlFlowMethodToken = manipulationOperation.AddMethodReference(listenerTypes.CoverageEventListenerType.FindMethodWithName("NCrunchMarkTestLineStartWithControlFlow")).Token;
            MarkTestLineEndWithControlFlowMethodToken = manipulationOperation.AddMethodReference(listenerTypes.CoverageEventListenerType.FindMethodWithName("NCrunchMarkTestLineEndWithControlFlow")).Token;
            MarkClassInstanceConstructedMethodToken = manipulationOperation.AddMethodReference(listenerTypes.CoverageEventListenerType.FindMethodWithName("NCrunchMarkClassInstanceConstructed")).Token;
            EnsureStackSpaceExistsToken = manipulationOperation.AddMethodReference(listenerTypes.CoverageEventListenerType.FindMethodWithName("NCrunchEnsureStackSpaceExists")).Token;
            EnsureCpuAffinityAssignedToken = manipulationOperation.AddMethodReference(listenerTypes.CoverageEventListenerType.FindMethodWithName("NCrunchEnsureCpuAffinityAssigned")).Token;

            // From here on every method is looked up on the RDI listener type instead of the
            // coverage listener type.
            LogDiagnostic = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogDiagnostic")).Token;
            LogStateMachineEntryToken = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogStateMachineEntry")).Token;
            LogStateMachineInnerScopeEntryToken = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogStateMachineInnerScopeEntry")).Token;
            LogStateMachineCompletion = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogStateMachineCompletion")).Token;
            LogStateMachineExitToken = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogStateMachineExit")).Token;

            // The pause and resume methods are looked up and referenced only when runtime-async
            // instrumentation is requested; with the flag false, no reference to them is added to
            // the operation.
            if (instrumentRuntimeAsync)
            {
                LogRuntimeAsyncPauseToken = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogRuntimeAsyncPause")).Token;
                LogRuntimeAsyncResumeToken = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogRuntimeAsyncResume")).Token;
            }

            LogOuterScopeEntryToken = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogOuterScopeEntry")).Token;
            LogOuterScopeExitToken = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogOuterScopeExit")).Token;
            LogInnerScopeEntryToken = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogInnerScopeEntry")).Token;
            LogMethodCallToken = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogMethodCall")).Token;

            // These are the plain typed loggers, one per logged data type; the matching
            // LogWithReturn set follows in the same order.
            LogBoolean = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogBoolean")).Token;
            LogSByte = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogSByte")).Token;
            LogByte = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogByte")).Token;
            LogShort = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogShort")).Token;
            LogUShort = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogUShort")).Token;
            LogInt = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogInt")).Token;
            LogUInt = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogUInt")).Token;
            LogLong = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogLong")).Token;
            LogULong = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogULong")).Token;
            LogFloat = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogFloat")).Token;
            LogDouble = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogDouble")).Token;
            LogChar = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogChar")).Token;
            LogString = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogString")).Token;
            LogObject = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogObject")).Token;
            LogCustom = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogCustom")).Token;

            // The LogWithReturn variants are imported as a separate set, and each shares its type
            // suffix with one of the Log methods above.
            LogWithReturnBoolean = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogWithReturnBoolean")).Token;
            LogWithReturnSByte = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogWithReturnSByte")).Token;
            LogWithReturnByte = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogWithReturnByte")).Token;
            LogWithReturnShort = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogWithReturnShort")).Token;
            LogWithReturnUShort = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogWithReturnUShort")).Token;
            LogWithReturnInt = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogWithReturnInt")).Token;
            LogWithReturnUInt = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogWithReturnUInt")).Token;
            LogWithReturnLong = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogWithReturnLong")).Token;
            LogWithReturnULong = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogWithReturnULong")).Token;
            LogWithReturnFloat = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogWithReturnFloat")).Token;
            LogWithReturnDouble = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogWithReturnDouble")).Token;
            LogWithReturnChar = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogWithReturnChar")).Token;
            LogWithReturnString = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogWithReturnString")).Token;
            LogWithReturnObject = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogWithReturnObject")).Token;
            LogWithReturnCustom = manipulationOperation.AddMethodReference(listenerTypes.RdiEventListenerType.FindMethodWithName("NCrunchLogWithReturnCustom")).Token;
        }
    }
}
