/*
 * Rewrites each method's IL so that, when it runs, it reports scope entries and exits, method
 * calls, and values loaded from locals, arguments, fields and call results, and it records
 * matching scopes and data points in the component structure. BeginTypeInstrumentation and
 * BeginMethodInstrumentation decide whether a method is instrumented, reset per-method state,
 * append locals and index one outer scope plus one inner scope per backward branch. For each
 * instruction, PreInstrumentCurrentInstruction opens, enters and closes scopes through a stack of
 * internal ids. InstrumentCurrentInstruction then emits logging calls, often replacing the
 * instruction with a copy of it followed by a log call that hands the value back. FinaliseMethod
 * closes the outer scope, and async state machine MoveNext methods take an array-based entry path
 * and log exits at builder Await and SetResult calls.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Symbols;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Compiler.InlineDirectives;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Compiler.Cil.CecilCode;

namespace nCrunch.Compiler.StaticManipulation.InstrumentationConcerns
{
    /// <summary>
    /// One instance handles many types and methods in turn: BeginTypeInstrumentation, then for each
    /// method BeginMethodInstrumentation, then PreInstrumentCurrentInstruction and
    /// InstrumentCurrentInstruction for every instruction, then FinaliseMethod. Per-method fields
    /// are reset in BeginMethodInstrumentation, but the two transient id counters are not, so they
    /// keep counting across every method this instance processes.
    /// </summary>
    public class RdiInstrumentationConcern : IInstrumentationConcern
    {
        /// <summary>
        /// Replaced at the start of every BeginMethodInstrumentation; the members that read it must
        /// not run before that call.
        /// </summary>
        private MethodInstrumentationContext _context;
        /// <summary>
        /// Absolute offset of the method's first instruction. Subtracting it turns instruction
        /// addresses into method-relative offsets, which is the form used to index the predecessor
        /// table and the scope index.
        /// </summary>
        protected uint _firstInstructionOffset;
        /// <summary>
        /// Smallest coverage marker index seen in the current method. It starts at -1, meaning no
        /// marker yet, and PreInstrumentCurrentInstruction lowers it only with non-negative
        /// markers.
        /// </summary>
        private int _lowestCoverageMarkerId;
        /// <summary>
        /// Running maximum of coverage marker indexes, updated in processScopes; finaliseScope uses
        /// it as the key for ending scopes.
        /// </summary>
        private int _highestCoverageMarkerId;
        /// <summary>
        /// Per-method counter that, paired with a scope durable id, forms each data point's durable
        /// id. It is reset to 0 per method and advanced once per data point.
        /// </summary>
        private ushort _nextDataPointIndex;
        /// <summary>
        /// Kept in step with _currentScopeInternalId, with one entry per open scope. Each entry
        /// holds the lowest coverage marker seen while that scope was on top; processScopes pushes
        /// and lowers it, and finaliseScope pops it.
        /// </summary>
        private Stack<int> _scopeLowestCoverageMarkerIndex = new Stack<int>();
        /// <summary>
        /// Marker index of the previously pre-instrumented instruction. A later marker below it
        /// shows that execution moved back to an earlier source line.
        /// </summary>
        private int _lastCoverageMarkerIndex;
        /// <summary>
        /// Transient id counters start at 1 and are never reset. Transient id 0 therefore never
        /// names a real scope, which is why processScopes and addTopLevelScope treat a slot with
        /// TransientId 0 as no scope.
        /// </summary>
        private uint _nextScopeTransientId = 1u;
        private uint _nextDataPointTransientId = 1u;
        /// <summary>
        /// Set once the initial parameter values are logged, so logInitialParameterValues runs only
        /// at the first instrumentable instruction of a method.
        /// </summary>
        private bool _parameterInitialStatesLogged;
        private RdiScopeDurableId _outerScopeDurableId;
        /// <summary>
        /// Set after a constrained prefix has already instrumented the call that follows it. It
        /// makes the Call/Callvirt case skip instrumentMethodCall exactly once.
        /// </summary>
        bool _constrainedMethodCall = false;
        /// <summary>
        /// Hash of the method id and the module's id seed. It seeds every reference hash and scope
        /// durable id of the method.
        /// </summary>
        private ulong _globalMethodId;
        /// <summary>
        /// False when the current type carries DebuggerNonUserCodeAttribute, which disables every
        /// method of that type.
        /// </summary>
        bool _instrumentType;
        /// <summary>
        /// Maps a method-relative instruction offset to the offset of the instruction just before
        /// it. It is grown when too small, never shrunk, and filled by
        /// buildIndexesForRdiInstrumentation.
        /// </summary>
        private uint[] _previousInstructionOffsetByInstructionOffset = new uint[10000];
        /// <summary>
        /// Local variable names for the current method, prepared per method and queried by
        /// tryLogLocalVariable.
        /// </summary>
        private CilVariableIndex _variableIndex = new CilVariableIndex();
        /// <summary>
        /// Internal ids of the scopes open at the current instruction. The top is the innermost
        /// scope and the bottom is the outer scope.
        /// </summary>
        private Stack<int> _currentScopeInternalId = new Stack<int>();
        /// <summary>
        /// Durable id and marker index of the latest data point marked for control flow.
        /// updateControlFlowIndexForCurrentInstruction uses them as one of its two possible
        /// anchors.
        /// </summary>
        private RdiDataPointDurableId _mostRecentlyDiscoveredDataPoint;
        private int _mostRecentlyDiscoveredDataPointCoverageMarkerIndex;
        /// <summary>
        /// Provides the marker index and tick count locals that
        /// addInstrumentationForControlFlowLineEnd loads.
        /// </summary>
        PerformanceTrackingInstrumentationConcern _subConcern;
        /// <summary>
        /// Pending log for a by-ref argument. It is set when the argument's address is loaded and
        /// is completed or dropped by processSuspendedArgumentLogOperation at the next handled
        /// instruction.
        /// </summary>
        private SuspendedArgumentLogOperation? _suspendedArgumentLogOperation;

        /// <summary>
        /// Locals for the outer scope's frame index and its frame start in the log. Both are left
        /// at 0 when Rdi is disabled.
        /// </summary>
        private ushort _outerScopeFrameIndexVariable;
        private ushort _outerScopeFrameStartInLogVariable;

        /// <summary>
        /// True for MoveNext of a type the context reports as an async state machine. In that case
        /// the two array locals below receive every scope's frame data in a single call at outer
        /// scope entry.
        /// </summary>
        private bool _isStateMachineMoveNext;
        private ushort _stateMachineFrameStartArrayVariable;
        private ushort _stateMachineScopeFrameIndexArrayVariable;

        /// <summary>
        /// Type ids built from a namespace and a name. They are compared with the ids of referenced
        /// types and attribute types to recognise the async method builders and
        /// DebuggerNonUserCodeAttribute.
        /// </summary>
        private static ulong AsyncTaskMethodBuilderTypeId = CilTypeIdGenerator.GenerateTypeId("System.Runtime.CompilerServices", "AsyncTaskMethodBuilder");
        private static ulong GenericAsyncTaskMethodBuilderTypeId = CilTypeIdGenerator.GenerateTypeId("System.Runtime.CompilerServices", "AsyncTaskMethodBuilder`1");
        private static ulong AsyncVoidMethodBuilderTypeId = CilTypeIdGenerator.GenerateTypeId("System.Runtime.CompilerServices", "AsyncVoidMethodBuilder");
        private static ulong DebuggerNonUserCodeAttributeTypeId = CilTypeIdGenerator.GenerateTypeId("System.Diagnostics", "DebuggerNonUserCodeAttribute");
        private static ulong RuntimeHelpersTypeId = CilTypeIdGenerator.GenerateTypeId("System.Runtime.CompilerServices", "RuntimeHelpers");

        /// <summary>
        /// Keeps the performance tracking concern whose locals the control-flow line end calls
        /// read.
        /// </summary>
        public RdiInstrumentationConcern(PerformanceTrackingInstrumentationConcern subConcern)
        {
            _subConcern = subConcern;
        }

        /// <summary>
        /// Returns the current method's max stack plus six. It reads _context, so it is valid only
        /// after BeginMethodInstrumentation.
        /// </summary>
        public ushort MinimumStackSizeNeeded
        {
            get { return (ushort)(_context.Method.Body.MaxStack + 6); }
        }

        /// <summary>
        /// Accepts every assembly; exclusion happens later, per type, per method and by inline
        /// directive.
        /// </summary>
        public bool CheckDoesApplyForAssembly(CilAssembly assembly)
        {
            return true;
        }

        /// <summary>
        /// Sets _instrumentType for the methods that follow: false as soon as any custom attribute
        /// is DebuggerNonUserCodeAttribute, true otherwise. BeginMethodInstrumentation reads this
        /// flag, so this method must run before each type's methods.
        /// </summary>
        public void BeginTypeInstrumentation(CilTypeDefinition type)
        {
            foreach (var attribute in type.CustomAttributes)
            {
                if (attribute.GetAttributeTypeId() == DebuggerNonUserCodeAttributeTypeId)
                {
                    _instrumentType = false;
                    return;
                }
            }

            _instrumentType = true;
        }

        /// <summary>
        /// Creates the outer scope covering the whole method body, with internal id 0 and the next
        /// transient id. Its two locals are appended only when Rdi is enabled; otherwise both
        /// variable numbers stay 0. The transient id stored in RdiOuterScopeTransientId is the base
        /// from which buildIndexesForRdiInstrumentation derives the internal ids of inner scopes.
        /// </summary>
        private void prepareOuterScope()
        {
            _outerScopeFrameStartInLogVariable = 0;
            _outerScopeFrameIndexVariable = 0;
            if (!_context.RdiDisabledForMethod)
            {
                _outerScopeFrameStartInLogVariable = _context.ReplacementOperation.AppendVariable(CecilCode.ElementType.I8);
                _outerScopeFrameIndexVariable = _context.ReplacementOperation.AppendVariable(CecilCode.ElementType.U4);
            }
            _context.RdiOuterScopeFrameIndexVariable = _outerScopeFrameIndexVariable;
            // The arguments include start offset 0 and the code size. addTopLevelScope later reads
            // the ending-scope slot at the code size to close this scope.
            _context.InstructionScopeIndex.CreateIndexedScope(_nextScopeTransientId, 0, 0, _context.Method.Body.CodeSizeInBytes, 0, _outerScopeFrameStartInLogVariable, _outerScopeFrameIndexVariable);
            _context.RdiOuterScopeTransientId = _nextScopeTransientId;
            _nextScopeTransientId++;
        }

        /// <summary>
        /// The disabling checks come first. When any of them applies, the method returns before any
        /// local is appended or any index is prepared, and only RdiDisabledForMethod is set.
        /// </summary>
        public void BeginMethodInstrumentation(MethodInstrumentationContext context)
        {
            _context = context;

            // Any one of these disables the method: no sequence point index, a type marked as
            // non-user code, a component with zero lines of code, an inline directive, or
            // DebuggerNonUserCodeAttribute on the method itself.
            if (_context.SequencePointIndex == null || !_instrumentType || _context.ComponentStructure.StartingScopes.TotalLinesOfCode == 0 || rdiInstrumentationIsDisabledForThisMethodViaInlineDirective() || rdiInstrumentationIsDisabledForThisMethodViaAttribute())
            {
                _context.RdiDisabledForMethod = true;
                return;
            }

            var method = context.Method;
            _currentScopeInternalId.Clear();
            _scopeLowestCoverageMarkerIndex.Clear();

            // Only this case takes the array-based entry path and the builder Await/SetResult
            // handling.
            _isStateMachineMoveNext = _context.TypeIsAsyncStateMachine && method.Name == "MoveNext";

            _firstInstructionOffset = method.Body.FirstInstructionAddress.Offset;
            // Sized one past the code size so that slot CodeSizeInBytes, the outer scope's end,
            // can be indexed.
            _context.InstructionScopeIndex.PrepareIndexForMethod(method.Body.CodeSizeInBytes + 1);
            _highestCoverageMarkerId = 0;
            // -1 means no coverage marker seen yet; applyInlineDirectivesToScope skips negative
            // indexes.
            _lowestCoverageMarkerId = -1;
            _nextDataPointIndex = 0;
            _mostRecentlyDiscoveredDataPointCoverageMarkerIndex = 0;
            _parameterInitialStatesLogged = false;
            context.RdiDisabledForMethod = false;

            _suspendedArgumentLogOperation = null;

            // The module seed is mixed in, so the same method id in two modules with different
            // seeds yields two different global ids.
            var methodIdHasher = new FNV64(_context.Method.GetId());
            methodIdHasher.AddToHash(_context.Method.Module.IdSeed);
            _globalMethodId = methodIdHasher.Value;

            // Local passed by addInstrumentationForControlFlowLineEnd; it is appended for every
            // instrumented method.
            _context.RdiExistingScopeTransientIdVariable = _context.ReplacementOperation.AppendVariable(CecilCode.ElementType.U4);

            // Array locals that, at state machine entry, receive the frame index and frame start
            // of every scope from one call.
            if (_isStateMachineMoveNext)
            {
                _stateMachineScopeFrameIndexArrayVariable = _context.ReplacementOperation.AppendVariable(writer =>
                {
                    writer.WriteElementType(CecilCode.ElementType.SzArray);
                    writer.WriteElementType(CecilCode.ElementType.U4);
                });
                _stateMachineFrameStartArrayVariable = _context.ReplacementOperation.AppendVariable(writer =>
                {
                    writer.WriteElementType(CecilCode.ElementType.SzArray);
                    writer.WriteElementType(CecilCode.ElementType.I8);
                });
            }

            // The outer scope must exist before the index build, because loop scopes compute their
            // internal id from RdiOuterScopeTransientId.
            prepareOuterScope();

            buildIndexesForRdiInstrumentation();
        }

        private bool rdiInstrumentationIsDisabledForThisMethodViaInlineDirective()
        {
            // Methods whose first sequence point is irrelevant are treated as disabled. Methods
            // with no directives have nothing turning instrumentation off.
            if (_context.FirstSequencePoint.IsIrrelevant)
                return true;

            if (_context.CurrentDirectives == null)
                return false;

            var firstMarkerDirectives = (int)_context.FirstSequencePoint.StartLine - 1;
            return _context.CurrentDirectives.GetEnableRdiSetting(firstMarkerDirectives) == BoolSettingValue.Off || _context.CurrentDirectives.IsCoverageDisallowed(firstMarkerDirectives);
        }

        /// <summary>
        /// True when the method itself carries DebuggerNonUserCodeAttribute.
        /// </summary>
        private bool rdiInstrumentationIsDisabledForThisMethodViaAttribute()
        {
            foreach (var attribute in _context.Method.CustomAttributes)
            {
                if (attribute.GetAttributeTypeId() == DebuggerNonUserCodeAttributeTypeId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Walks the method body once. It records each instruction's predecessor and creates one
        /// inner scope per backward branch, starting at the branch target and ending at the branch.
        /// When the instruction just before the target is an unconditional forward branch, that
        /// branch's target becomes the collapsed end passed along with the scope.
        /// </summary>
        private void buildIndexesForRdiInstrumentation()
        {
            CilMethodDefinition method = _context.Method;

            // Grows the table to twice the code size when the method is larger; for example, a
            // 25000-byte body gets a 50000-entry array. Entries are not cleared between methods.
            if (_previousInstructionOffsetByInstructionOffset.Length < _context.Method.Body.CodeSizeInBytes)
                _previousInstructionOffsetByInstructionOffset = new uint[_context.Method.Body.CodeSizeInBytes * 2];
           
            // uint.MaxValue means there is no previous instruction yet, so the first instruction
            // gets no predecessor entry.
            uint previousInstructionOffset = uint.MaxValue;

            // Local names come from the module's variable index builder, sized by the method's
            // variable count, or 0 when the method has no locals.
            _variableIndex.Prepare((int)(method.Body.Variables == null ? 0 : method.Body.Variables.Value.Count));
            method.Module.VariableIndexBuilder.PopulateVariableIndexForMethod(_variableIndex, method.TableRowIndex);

            foreach (var instruction in _context.Method.Body)
            {
                // Method-relative offset, used both to index the predecessor table and to place
                // scopes.
                var thisInstructionOffset = instruction.Address.Offset - _firstInstructionOffset;

                var opCode = instruction.OpCode;

                if (opCode.FlowControl == FlowControl.Branch || opCode.FlowControl == FlowControl.Cond_Branch)
                {
                    // Branch displacement, sign-extended from one byte for the short forms; a
                    // negative value is a backward jump.
                    var offsetByte = opCode.OperandType == OperandType.ShortInlineBrTarget ? (sbyte)instruction.GetOperandAsByte() : instruction.GetOperandAsInt();

                    if (offsetByte < 0)
                    {
                        // The target is relative to the end of the branch. For example, a 2-byte
                        // blt.s at relative offset 0x38 with displacement -0x28 targets 0x38 + 2 -
                        // 0x28 = 0x12.
                        var collapsingJumpTargetInstruction = (uint)(instruction.Address.Offset - _firstInstructionOffset + instruction.SizeInBytes + offsetByte);
                        var collapsedJumpEndInstruction = collapsingJumpTargetInstruction;

                        // Target 0 has no predecessor entry, so the lookup is skipped and the
                        // collapsed end stays equal to the target.
                        if (collapsingJumpTargetInstruction > 0)
                        {
                            var targetNextInstruction = _previousInstructionOffsetByInstructionOffset[collapsingJumpTargetInstruction];

                            var targetNextInstructionEntity = new CilInstruction(instruction.Address.Goto(_firstInstructionOffset + targetNextInstruction));

                            var targetNextInstructionOpCode = targetNextInstructionEntity.OpCode;

                            // Only an unconditional branch just before the target counts, and only
                            // a forward one; otherwise the collapsed end stays at the loop target.
                            if (targetNextInstructionOpCode.FlowControl == FlowControl.Branch)
                            {
                                var nextInstructionOffsetByte = 0;

                                if (targetNextInstructionOpCode.OperandType == OperandType.ShortInlineBrTarget)
                                    nextInstructionOffsetByte = (sbyte)targetNextInstructionEntity.GetOperandAsByte();
                                else if (targetNextInstructionOpCode.OperandType == OperandType.InlineBrTarget)
                                    nextInstructionOffsetByte = targetNextInstructionEntity.GetOperandAsInt();

                                if (nextInstructionOffsetByte > 0)
                                {
                                    // Continuing the example: if 0x10 holds a 2-byte br.s with
                                    // displacement 0x20, the collapsed end is 0x10 + 2 + 0x20 =
                                    // 0x32.
                                    collapsedJumpEndInstruction = targetNextInstruction + targetNextInstructionEntity.SizeInBytes + (uint)nextInstructionOffsetByte;
                                }
                            }
                        }

                        // Each loop scope gets its own frame start and frame index locals,
                        // appended only when Rdi is enabled and left at 0 otherwise.
                        ushort finishLoopFrameStartInLog = 0;
                        ushort finishLoopFrameIndex = 0;

                        if (!_context.RdiDisabledForMethod)
                        {
                            finishLoopFrameStartInLog = _context.ReplacementOperation.AppendVariable(CecilCode.ElementType.I8);
                            finishLoopFrameIndex = _context.ReplacementOperation.AppendVariable(CecilCode.ElementType.U4);
                        }

                        // The internal id is the distance from the outer scope's transient id.
                        // With outer id 40, the first loop found gets transient id 41 and internal
                        // id 1, and the next gets 42 and 2. The arguments are the transient id,
                        // internal id, loop target, branch offset, collapsed end and the two
                        // locals.
                        _context.InstructionScopeIndex.CreateIndexedScope(_nextScopeTransientId, (ushort)(_nextScopeTransientId - _context.RdiOuterScopeTransientId.Value), collapsingJumpTargetInstruction, instruction.Address.Offset - _context.FirstInstructionOffset, collapsedJumpEndInstruction, finishLoopFrameStartInLog, finishLoopFrameIndex);
                        _nextScopeTransientId++;
                    }
                }

                // Records this instruction as the predecessor of the next one.
                if (previousInstructionOffset < uint.MaxValue)
                    _previousInstructionOffsetByInstructionOffset[thisInstructionOffset] = previousInstructionOffset;

                previousInstructionOffset = thisInstructionOffset;
            }
        }

        /// <summary>
        /// Emits nothing; outer scope entry is emitted from processScopes when the first scope
        /// opens.
        /// </summary>
        public void AddInitialInstructions(MethodInstrumentationContext context)
        {

        }

        private void applyInlineDirectivesToScope(uint scopeTransientId, int scopeStartCoverageMarkerIndex)
        {
            if (_context.CurrentDirectives == null || scopeStartCoverageMarkerIndex < 0)
                return;

            var directivesLine = scopeStartCoverageMarkerIndex - _context.CurrentSourceLineRange.FileStart;

            var enableRdiSetting = _context.CurrentDirectives.GetEnableRdiSetting(directivesLine);

            if (enableRdiSetting != BoolSettingValue.Indeterminate)
                _context.ComponentStructure.EnableRdiSettingsByScopeTransientId[scopeTransientId] = enableRdiSetting;

            var methodDataLimitSetting = _context.CurrentDirectives.GetMethodDataLimitSetting(directivesLine);

            if (methodDataLimitSetting > 0)
                _context.ComponentStructure.MethodDataLimitSettingsByScopeTransientId[scopeTransientId] = methodDataLimitSetting;
        }

        /// <summary>
        /// Runs before each instruction. It first opens every scope that starts at the current
        /// offset, pushing it and emitting outer entry for the first one. It then emits inner entry
        /// for scopes entered here, updates marker tracking, and closes any scope ending at this
        /// offset.
        /// </summary>
        private void processScopes()
        {
            _context.InstructionScopeIndex.ScopesByStartingInstructionOffset.ForEachItem((int)(_context.CurrentOffset), instructionScope =>
            {
                // The parent is the scope on top of the stack; the outermost scope gets a default
                // RdiScope as its parent.
                var outerScope = _currentScopeInternalId.Count > 0 ? _context.InstructionScopeIndex.ScopesByInternalId[_currentScopeInternalId.Peek()].Scope : new RdiScope();

                // Durable ids number scopes from 1, so internal id 0, the outer scope, gets 1.
                var scopeDurableId = new RdiScopeDurableId(_globalMethodId, (ushort)(instructionScope.InternalId + 1));

                instructionScope.IsMarkedScope = _context.IsMarkedSourceLine;
                instructionScope.Scope = new RdiScope(instructionScope.TransientId, scopeDurableId, outerScope.TransientId, outerScope.DurableId.InternalId);
                _context.InstructionScopeIndex.ScopesByInternalId[instructionScope.InternalId] = instructionScope;

                // Both stacks are pushed here and popped together in finaliseScope, which keeps
                // them at the same depth.
                _scopeLowestCoverageMarkerIndex.Push(_context.CoverageMarkerIndex);
                _currentScopeInternalId.Push(instructionScope.InternalId);

                // Depth 1 means this is the outer scope. Its durable id is kept as the fallback
                // anchor for control-flow lines.
                if (_currentScopeInternalId.Count == 1)
                {
                    _outerScopeDurableId = scopeDurableId;
                    addInstrumentationForOuterScopeEntry(instructionScope, instructionScope);
                }

                _context.RdiCurrentScopeTransientId = instructionScope.Scope.TransientId;
            });

            // Inner entry needs both the scope on top and the one below it, so the top is popped
            // to peek beneath it and then pushed back. With only the outer scope open, nothing is
            // emitted.
            _context.InstructionScopeIndex.ScopesByEntryInstructionOffset.ForEachItem((int)(_context.CurrentOffset), instructionScope =>
            {
                if (_currentScopeInternalId.Count > 1)
                {
                    var parentScopeInternalId = _currentScopeInternalId.Pop();
                    var startingScope = _currentScopeInternalId.Peek();
                    _currentScopeInternalId.Push(parentScopeInternalId);

                    addInstrumentationForInnerScopeEntry(instructionScope, _context.InstructionScopeIndex.ScopesByInternalId[parentScopeInternalId], _context.InstructionScopeIndex.ScopesByInternalId[startingScope]);
                }
            });

            // This only grows, so an ending scope is keyed by the furthest marker reached by any
            // instruction so far.
            _highestCoverageMarkerId = Math.Max(_highestCoverageMarkerId, _context.CoverageMarkerIndex);

            // A marker below the previous instruction's means an earlier source line was reached.
            // The current scope's lowest marker is lowered to it, for example from 20 to 18.
            if (_context.CoverageMarkerIndex < _lastCoverageMarkerIndex)
            {
                if (_scopeLowestCoverageMarkerIndex.Count > 0)
                {
                    var index = Math.Min(_scopeLowestCoverageMarkerIndex.Pop(), _context.CoverageMarkerIndex);
                    _scopeLowestCoverageMarkerIndex.Push(index);
                }
            }

            _lastCoverageMarkerIndex = _context.CoverageMarkerIndex;

            // A slot with TransientId 0 means no scope ends at this offset.
            var instructionScopeToEnd = _context.InstructionScopeIndex.ScopesByEndingInstructionOffset[(int)_context.CurrentOffset];

            if (instructionScopeToEnd.TransientId > 0)
                finaliseScope(instructionScopeToEnd);
        }

        /// <summary>
        /// Emits the outer scope entry call. The normal path passes the component id, the transient
        /// id and the address of the frame start local, then stores the returned frame index. In
        /// MoveNext, the state machine instance and the scope count are passed as well. The
        /// returned array of frame indexes is stored, and each scope's elements from both arrays
        /// are copied into that scope's own locals, so later calls can read plain locals.
        /// </summary>
        private void addInstrumentationForOuterScopeEntry(RdiInstructionScope instructionScope, RdiInstructionScope startingScope)
        {
            if (_context.RdiDisabledForMethod)
                return;

            if (_isStateMachineMoveNext)
            {
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldarg_0);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
                _context.ReplacementOperation.AppendInstructionOperand(_context.ComponentId);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
                _context.ReplacementOperation.AppendInstructionOperand(instructionScope.TransientId);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloca);
                _context.ReplacementOperation.AppendInstructionOperand(_stateMachineFrameStartArrayVariable);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
                _context.ReplacementOperation.AppendInstructionOperand((uint)_context.InstructionScopeIndex.ScopeCount);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
                _context.ReplacementOperation.AppendInstructionOperand(_context.ImportedRuntimeAssembly.LogStateMachineEntryToken);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Stloc);
                _context.ReplacementOperation.AppendInstructionOperand(_stateMachineScopeFrameIndexArrayVariable);

                // Extract scope frame indexes from array
                for (uint i = 0; i < _context.InstructionScopeIndex.ScopeCount; i++)
                {
                    _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
                    _context.ReplacementOperation.AppendInstructionOperand(_stateMachineScopeFrameIndexArrayVariable);
                    _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
                    _context.ReplacementOperation.AppendInstructionOperand(i);
                    _context.ReplacementOperation.AppendInstruction(OpCodes.Ldelem_U4);
                    _context.ReplacementOperation.AppendInstruction(OpCodes.Stloc);
                    // For a scope count of 3, this loop emits three pairs of element loads and
                    // stores, one pair for each of internal ids 0, 1 and 2.
                    _context.ReplacementOperation.AppendInstructionOperand((uint)_context.InstructionScopeIndex.ScopesByInternalId[(int)i].ScopeFrameIndexVariable);

                    _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
                    _context.ReplacementOperation.AppendInstructionOperand(_stateMachineFrameStartArrayVariable);
                    _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
                    _context.ReplacementOperation.AppendInstructionOperand(i);
                    _context.ReplacementOperation.AppendInstruction(OpCodes.Ldelem_I8);
                    _context.ReplacementOperation.AppendInstruction(OpCodes.Stloc);
                    _context.ReplacementOperation.AppendInstructionOperand((uint)_context.InstructionScopeIndex.ScopesByInternalId[(int)i].FrameStartInLogVariable);
                }

                return;
            }

            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ComponentId);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(instructionScope.TransientId);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloca);
            _context.ReplacementOperation.AppendInstructionOperand(startingScope.FrameStartInLogVariable);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ImportedRuntimeAssembly.LogOuterScopeEntryToken);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Stloc);
            _context.ReplacementOperation.AppendInstructionOperand(startingScope.ScopeFrameIndexVariable);
        }

        /// <summary>
        /// Loads the frame index of the third argument, which processScopes passes as the scope
        /// below the top of the stack. The returned frame index is stored into the second
        /// argument's local, the scope on top. When control-flow lines are tracked, a line end is
        /// logged first. In MoveNext, the state machine instance is pushed first and the state
        /// machine variant is called.
        /// </summary>
        private void addInstrumentationForInnerScopeEntry(RdiInstructionScope instructionScope, RdiInstructionScope startingScope, RdiInstructionScope parentScope)
        {
            if (_context.RdiDisabledForMethod)
                return;

            if (_context.ComponentStructure.ControlFlowLines != null)
                addInstrumentationForControlFlowLineEnd();

            if (_isStateMachineMoveNext)
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldarg_0);

            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ComponentId);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(instructionScope.TransientId);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(_context.RdiOuterScopeTransientId.Value);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
            _context.ReplacementOperation.AppendInstructionOperand(parentScope.ScopeFrameIndexVariable);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
            _context.ReplacementOperation.AppendInstructionOperand(_isStateMachineMoveNext ? _context.ImportedRuntimeAssembly.LogStateMachineInnerScopeEntryToken : _context.ImportedRuntimeAssembly.LogInnerScopeEntryToken);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Stloc);
            _context.ReplacementOperation.AppendInstructionOperand(startingScope.ScopeFrameIndexVariable);
        }

        /// <summary>
        /// Emits a line end call with the component id, the performance concern's marker index
        /// local passed by address, its tick count local, the outer scope transient id and the
        /// existing scope transient id local. It depends on the sub-concern having set those locals
        /// up.
        /// </summary>
        private void addInstrumentationForControlFlowLineEnd()
        {
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ComponentId);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloca);
            _context.ReplacementOperation.AppendInstructionOperand(_subConcern.ExistingCoverageMarkerIndexVariable);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
            _context.ReplacementOperation.AppendInstructionOperand(_subConcern.ExistingTickCountVariable);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(_context.RdiOuterScopeTransientId.Value);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
            _context.ReplacementOperation.AppendInstructionOperand(_context.RdiExistingScopeTransientIdVariable);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ImportedRuntimeAssembly.MarkTestLineEndWithControlFlowMethodToken);
        }

        /// <summary>
        /// Emits the outer exit call with the scope's frame index and frame start. Nothing is
        /// emitted in MoveNext, where instrumentMethodCall logs exits at builder Await calls and
        /// completion at SetResult.
        /// </summary>
        private void addInstrumentationForOuterScopeExit(RdiInstructionScope scopeToEnd)
        {
            if (_context.RdiDisabledForMethod)
                return;

            if (!_isStateMachineMoveNext)
            {
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
                _context.ReplacementOperation.AppendInstructionOperand(_context.ComponentId);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
                _context.ReplacementOperation.AppendInstructionOperand(scopeToEnd.Scope.TransientId);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
                _context.ReplacementOperation.AppendInstructionOperand(scopeToEnd.ScopeFrameIndexVariable);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
                _context.ReplacementOperation.AppendInstructionOperand(scopeToEnd.FrameStartInLogVariable);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
                _context.ReplacementOperation.AppendInstructionOperand(_context.ImportedRuntimeAssembly.LogOuterScopeExitToken);
            }
        }

        /// <summary>
        /// Emits a diagnostic log call with the component id, the scope transient id, a zero third
        /// argument and the given value.
        /// </summary>
        private void addDiagnosticLogCall(uint scopeTransientId, uint diagnosticValue)
        {
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ComponentId);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(scopeTransientId);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(0u);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(diagnosticValue);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ImportedRuntimeAssembly.LogDiagnostic);
        }

        /// <summary>
        /// Closes the scope on top of the stack. If it was the last one, the outer scope, inline
        /// directives at the method's lowest marker are applied and the outer exit is emitted. The
        /// scope is recorded as starting at the larger of its own lowest marker and the method's
        /// lowest, which lifts a pushed -1 up to the method's first marker (-1 and 40 give 40). It
        /// is recorded as ending at the highest marker seen. The current scope transient id then
        /// reverts to the new top.
        /// </summary>
        private void finaliseScope(RdiInstructionScope endInstructionScope)
        {
            var parentScopeId = _currentScopeInternalId.Pop();
            var instructionScope = _context.InstructionScopeIndex.ScopesByInternalId[parentScopeId];

            if (_currentScopeInternalId.Count == 0)
            {
                applyInlineDirectivesToScope(instructionScope.Scope.TransientId, _lowestCoverageMarkerId);
                addInstrumentationForOuterScopeExit(instructionScope);
            }

            var scopeLowestMarkerIndex = _scopeLowestCoverageMarkerIndex.Pop();

            _context.ComponentStructure.StartingScopes.AddElement(instructionScope.Scope, Math.Max(scopeLowestMarkerIndex, _lowestCoverageMarkerId));
            // The ending entry takes its ids from the scope passed in, but its parent ids from the
            // scope that was popped.
            _context.ComponentStructure.EndingScopes.AddElement(new RdiScope(endInstructionScope.TransientId, new RdiScopeDurableId(_globalMethodId, (ushort)(endInstructionScope.InternalId + 1)), instructionScope.Scope.ParentScopeTransientId, instructionScope.Scope.ParentScopeInternalId), _highestCoverageMarkerId);

            if (_currentScopeInternalId.Count > 0)
                _context.RdiCurrentScopeTransientId = _context.InstructionScopeIndex.ScopesByInternalId[_currentScopeInternalId.Peek()].Scope.TransientId;
        }

        /// <summary>
        /// Maps a data type to an imported log method token. The with-return variants are used when
        /// a copied instruction's value must stay on the stack after logging. The plain variants
        /// consume a value pushed by pre-log instructions. Any other type, such as
        /// CallingMethodScopeFrameIndex, throws NotSupportedException.
        /// </summary>
        private uint getLogMethodForDataType(RdiDataReferenceDataType dataType, bool returnValue)
        {
            if (returnValue)
            {
                switch (dataType)
                {
                    case RdiDataReferenceDataType.Boolean:
                        return _context.ImportedRuntimeAssembly.LogWithReturnBoolean;
                    case RdiDataReferenceDataType.Byte:
                        return _context.ImportedRuntimeAssembly.LogWithReturnByte;
                    case RdiDataReferenceDataType.SByte:
                        return _context.ImportedRuntimeAssembly.LogWithReturnSByte;
                    case RdiDataReferenceDataType.Short:
                        return _context.ImportedRuntimeAssembly.LogWithReturnShort;
                    case RdiDataReferenceDataType.UShort:
                        return _context.ImportedRuntimeAssembly.LogWithReturnUShort;
                    case RdiDataReferenceDataType.Int:
                        return _context.ImportedRuntimeAssembly.LogWithReturnInt;
                    case RdiDataReferenceDataType.UInt:
                        return _context.ImportedRuntimeAssembly.LogWithReturnUInt;
                    case RdiDataReferenceDataType.Long:
                        return _context.ImportedRuntimeAssembly.LogWithReturnLong;
                    case RdiDataReferenceDataType.ULong:
                        return _context.ImportedRuntimeAssembly.LogWithReturnULong;
                    case RdiDataReferenceDataType.Float:
                        return _context.ImportedRuntimeAssembly.LogWithReturnFloat;
                    case RdiDataReferenceDataType.Char:
                        return _context.ImportedRuntimeAssembly.LogWithReturnChar;
                    case RdiDataReferenceDataType.Double:
                        return _context.ImportedRuntimeAssembly.LogWithReturnDouble;
                    case RdiDataReferenceDataType.String:
                        return _context.ImportedRuntimeAssembly.LogWithReturnString;
                    case RdiDataReferenceDataType.Object:
                        return _context.ImportedRuntimeAssembly.LogWithReturnObject;
                    case RdiDataReferenceDataType.Custom:
                        return _context.ImportedRuntimeAssembly.LogWithReturnCustom;
                }
            }
            else
            {
                switch (dataType)
                {
                    case RdiDataReferenceDataType.Boolean:
                        return _context.ImportedRuntimeAssembly.LogBoolean;
                    case RdiDataReferenceDataType.Byte:
                        return _context.ImportedRuntimeAssembly.LogByte;
                    case RdiDataReferenceDataType.SByte:
                        return _context.ImportedRuntimeAssembly.LogSByte;
                    case RdiDataReferenceDataType.Short:
                        return _context.ImportedRuntimeAssembly.LogShort;
                    case RdiDataReferenceDataType.UShort:
                        return _context.ImportedRuntimeAssembly.LogUShort;
                    case RdiDataReferenceDataType.Int:
                        return _context.ImportedRuntimeAssembly.LogInt;
                    case RdiDataReferenceDataType.UInt:
                        return _context.ImportedRuntimeAssembly.LogUInt;
                    case RdiDataReferenceDataType.Long:
                        return _context.ImportedRuntimeAssembly.LogLong;
                    case RdiDataReferenceDataType.ULong:
                        return _context.ImportedRuntimeAssembly.LogULong;
                    case RdiDataReferenceDataType.Float:
                        return _context.ImportedRuntimeAssembly.LogFloat;
                    case RdiDataReferenceDataType.Char:
                        return _context.ImportedRuntimeAssembly.LogChar;
                    case RdiDataReferenceDataType.Double:
                        return _context.ImportedRuntimeAssembly.LogDouble;
                    case RdiDataReferenceDataType.String:
                        return _context.ImportedRuntimeAssembly.LogString;
                    case RdiDataReferenceDataType.Object:
                        return _context.ImportedRuntimeAssembly.LogObject;
                    case RdiDataReferenceDataType.Custom:
                        return _context.ImportedRuntimeAssembly.LogCustom;
                }
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Stores a string length limit for the data point when the directives on the current line
        /// give one above 0. The line is found with the same FileStart subtraction as in
        /// applyInlineDirectivesToScope.
        /// </summary>
        private void applyInlineDirectivesToDataPoint(uint dataPointId)
        {
            if (_context.CurrentDirectives == null)
                return;

            var directivesLine = _context.CoverageMarkerIndex - _context.CurrentSourceLineRange.FileStart;

            var stringLengthLimitSetting = _context.CurrentDirectives.GetStringLengthLimitSetting(directivesLine);

            if (stringLengthLimitSetting > 0)
                _context.ComponentStructure.StringLengthLimitSettingsByDataPointTransientId[dataPointId] = stringLengthLimitSetting;
        }

        private uint addDataPoint(RdiDataReferenceDurableId dataReferenceId, RdiDataReferenceDataType referenceDataType, CilNullTerminatedString dataPointReferenceName, bool markDataPointForControlFlow)
        {
            var scopeInternalId = _currentScopeInternalId.Peek();
            var instructionScope = _context.InstructionScopeIndex.ScopesByInternalId[scopeInternalId];

            var dataPointDistanceFromStartOfMethod = _context.CurrentInstruction.Address.Offset - _context.FirstInstructionOffset;

            var dataPoint = new RdiDataPoint(_nextDataPointTransientId, new RdiDataPointDurableId(instructionScope.Scope.DurableId, _nextDataPointIndex), dataReferenceId, instructionScope.Scope.TransientId,
                (ushort)(_context.CurrentSequencePoint.Value.StartColumn - 1),
                (ushort)(_context.CurrentSequencePoint.Value.EndColumn - 1),
                (ushort)(_context.CurrentSequencePoint.Value.EndLine < _context.CurrentSequencePoint.Value.StartLine ? 1 : (_context.CurrentSequencePoint.Value.EndLine - _context.CurrentSequencePoint.Value.StartLine + 1)),
                dataPointDistanceFromStartOfMethod > ushort.MaxValue ? ushort.MaxValue : (ushort)dataPointDistanceFromStartOfMethod);
           
            // Data points are keyed by the current coverage marker index.
            _context.ComponentStructure.DataPoints.AddElement(dataPoint, _context.CoverageMarkerIndex);

            if (!_context.ComponentStructure.DataReferences.ContainsReference(dataReferenceId))
                _context.ComponentStructure.DataReferences.AddDataReference(new RdiDataReference(dataReferenceId, referenceDataType, dataPointReferenceName.ToString()));

            applyInlineDirectivesToDataPoint(dataPoint.TransientId);

            _nextDataPointTransientId++;
            _nextDataPointIndex++;

            // Only data points marked for control flow become the anchor; initial parameter values
            // pass false.
            if (markDataPointForControlFlow)
            {
                _mostRecentlyDiscoveredDataPoint = dataPoint.DurableId;
                _mostRecentlyDiscoveredDataPointCoverageMarkerIndex = _context.CoverageMarkerIndex;
            }

            return dataPoint.TransientId;
        }

        /// <summary>
        /// Registers a data point and emits the logging call for a value that is already on the
        /// stack or that addPreLogInstructions pushes. Nothing is registered or emitted when the
        /// signature cannot be logged or maps to Unknown. Object values with a data type handler
        /// are logged as Custom, with the handler's type id pushed as an extra 8-byte argument.
        /// Plain Object references are registered as String data.
        /// </summary>
        private void logDataValue(CilNullTerminatedString dataPointName, CecilCode.ElementType dataValueType, LoggedDataValueResolvedSignature resolvedSignature, ulong referenceHashId, RdiDataReferenceType dataReferenceType, bool logWithReturn = true, Action addPreLogInstructions = null, bool markDataPointForControlFlow = true)
        {
            if (!resolvedSignature.CanLog)
                return;

            var rdiReferenceDataType = RdiDataTypeMapper.ConvertCilTypeSignatureToRdi(dataValueType);

            if (rdiReferenceDataType == RdiDataReferenceDataType.Unknown)
                return;

            if (rdiReferenceDataType == RdiDataReferenceDataType.Object && resolvedSignature.ApplicableDataTypeHandler != null)
                rdiReferenceDataType = RdiDataReferenceDataType.Custom;

            var registeredReferenceType = rdiReferenceDataType == RdiDataReferenceDataType.Object ? RdiDataReferenceDataType.String : rdiReferenceDataType;

            var dataReferenceId = new RdiDataReferenceDurableId(dataReferenceType, referenceHashId);
            var dataPointId = addDataPoint(dataReferenceId, registeredReferenceType, dataPointName, markDataPointForControlFlow);

            if (addPreLogInstructions != null)
                addPreLogInstructions();

            // Values that need a cast are boxed for the log call; under CIL rules, box leaves a
            // reference type unchanged.
            if (resolvedSignature.CastRequired)
            {
                _context.ReplacementOperation.AppendInstruction(OpCodes.Box);
                _context.ReplacementOperation.AppendInstructionOperand(resolvedSignature.CastToMetadataToken.Token);
            }

            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ComponentId);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(dataPointId);
            
            if (rdiReferenceDataType == RdiDataReferenceDataType.Custom)
            {
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I8);
                _context.ReplacementOperation.AppendInstructionOperand(resolvedSignature.ApplicableDataTypeHandler.CilTypeId);
            }

            _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
            _context.ReplacementOperation.AppendInstructionOperand(getLogMethodForDataType(rdiReferenceDataType, logWithReturn));

            // With return, the value comes back typed as the log method's result. It is cast back,
            // with unbox.any for boxed value types or castclass otherwise, so the following code
            // sees the type it expects.
            if (logWithReturn && resolvedSignature.CastRequired)
            {
                if (resolvedSignature.BoxingRequired)
                    _context.ReplacementOperation.AppendInstruction(OpCodes.Unbox_Any);
                else
                    _context.ReplacementOperation.AppendInstruction(OpCodes.Castclass);

                _context.ReplacementOperation.AppendInstructionOperand(resolvedSignature.CastToMetadataToken.Token);
            }
        }

        /// <summary>
        /// Returns false, leaving the instruction untouched, when the local has no name or the
        /// index is past the last variable. By default, the original load is copied into the output
        /// and its value is logged with return. The reference id hashes the global method id, the
        /// Variable kind, the index and the type id, so the same local of the same method always
        /// gets the same id.
        /// </summary>
        private bool tryLogLocalVariable(ushort variableIndex, bool copyCurrentInstructionBeforeLogInstructions = true, bool logWithReturn = true, Action addPreLogInstructions = null)
        {
            var variableName = _variableIndex.GetVariableName(variableIndex);

            if (variableName.IsNull)
                return false;

            int index = 0;
            foreach (var typeSignature in _context.Method.Body.Variables.Value)
            {
                if (index == variableIndex)
                {
                    var referenceIdHasher = new FNV64(_globalMethodId);
                    referenceIdHasher.AddToHash(RdiDataReferenceType.Variable);
                    referenceIdHasher.AddToHash(variableIndex);
                    referenceIdHasher.AddToHash(typeSignature.GetId());

                    if (copyCurrentInstructionBeforeLogInstructions)
                    {
                        // The debug offset is set to where the copied instruction will land,
                        // before it is appended.
                        _context.ReplacedInstructionNewDebugOffset = _context.ReplacementOperation.CurrentTargetOffset;

                        _context.ReplacementOperation.AppendCopiedInstruction(_context.CurrentInstruction);
                    }

                    logDataValue(variableName, typeSignature.SignatureType, new LoggedDataValueResolvedSignature(_context, _context.Method.Module, typeSignature), referenceIdHasher.Value, RdiDataReferenceType.Variable, logWithReturn, addPreLogInstructions);
                    return true;
                }

                index++;
            }

            return false;
        }

        /// <summary>
        /// For instance methods, argument 0 is this and is not logged. Other indexes drop by one to
        /// the parameter index, so ldarg.2 in an instance method refers to the second declared
        /// parameter. A by-ref parameter is not logged at its address; the log is suspended until
        /// the following indirect load supplies the value.
        /// </summary>
        private bool tryLogArgument(ushort argumentIndex, bool copyCurrentInstructionBeforeLogInstructions = true, bool logWithReturn = true, Action addPreLogInstructions = null)
        {
            if (!_context.Method.IsStatic)
            {
                if (argumentIndex == 0)
                    return false;

                argumentIndex--;
            }

            var index = 0;
            foreach (var parameter in _context.Method.Parameters)
            {
                if (index == argumentIndex)
                {
                    var referenceIdHasher = new FNV64(_globalMethodId);
                    referenceIdHasher.AddToHash(RdiDataReferenceType.InternalParameter);
                    referenceIdHasher.AddToHash(argumentIndex);

                    var signature = parameter.Signature;
                    referenceIdHasher.AddToHash(signature.GetId());

                    if (copyCurrentInstructionBeforeLogInstructions)
                    {
                        _context.ReplacedInstructionNewDebugOffset = _context.ReplacementOperation.CurrentTargetOffset;

                        _context.ReplacementOperation.AppendCopiedInstruction(_context.CurrentInstruction);
                    }

                    var signatureType = parameter.Signature;
                    var signatureTypeResolution = new LoggedDataValueResolvedSignature(_context, _context.Method.Module, signatureType);

                    // By-ref parameters: the operation records the referenced type and is resumed
                    // by processSuspendedArgumentLogOperation.
                    if (signatureType.SignatureType == CecilCode.ElementType.ByRef)
                        _suspendedArgumentLogOperation = new SuspendedArgumentLogOperation(parameter.ParameterRow.Name, signatureType.ReferencedType.SignatureType, referenceIdHasher.Value, signatureTypeResolution, logWithReturn, addPreLogInstructions);
                    else
                        logDataValue(parameter.ParameterRow.Name, signatureType.SignatureType, signatureTypeResolution, referenceIdHasher.Value, RdiDataReferenceType.InternalParameter, logWithReturn, addPreLogInstructions);
                    return true;
                }

                index++;
            }

            return false;
        }

        /// <summary>
        /// Logs each parameter's incoming value at the first instrumented instruction. argIndex
        /// tracks the IL argument number, starting after this for instance methods. index is the
        /// declared parameter number that is hashed into the reference id. A by-ref parameter is
        /// loaded and dereferenced, and is skipped when its element type has no dereference
        /// instruction. These values are logged without return and are not control-flow anchors.
        /// </summary>
        private void logInitialParameterValues()
        {
            _parameterInitialStatesLogged = true;

            var argIndex = (ushort)(_context.Method.IsStatic ? 0 : 1);
            ushort index = 0;

            foreach (var parameter in _context.Method.Parameters)
            {
                var referenceIdHasher = new FNV64(_globalMethodId);
                referenceIdHasher.AddToHash(RdiDataReferenceType.SignatureParameter);
                referenceIdHasher.AddToHash(index);

                var parameterSignatureType = parameter.Signature;
                referenceIdHasher.AddToHash(parameterSignatureType.GetId());
                var unwrappedParameterType = parameter.Signature;

                OpCode dereferenceInstruction = null;

                bool dereferenceRequired = false;
                if (parameter.Signature.SignatureType == CecilCode.ElementType.ByRef)
                {
                    unwrappedParameterType = parameter.Signature.ReferencedType;
                    dereferenceInstruction = getDereferencedDataTypeForElementType(unwrappedParameterType.SignatureType);
                    dereferenceRequired = true;
                }

                if (!dereferenceRequired || dereferenceInstruction != null)
                {
                    var parameterSignatureResolution = new LoggedDataValueResolvedSignature(_context, _context.Method.Module, unwrappedParameterType);

                    // For example, an instance method taking (int a, ref string b) loads a with
                    // ldarg.1, and loads b with ldarg.2 followed by ldind.ref.
                    logDataValue(parameter.ParameterRow.Name, unwrappedParameterType.SignatureType, parameterSignatureResolution, referenceIdHasher.Value, RdiDataReferenceType.SignatureParameter, false,
                        () =>
                        {
                            switch (argIndex)
                            {
                                case 0:
                                    _context.ReplacementOperation.AppendInstruction(OpCodes.Ldarg_0);
                                    break;
                                case 1:
                                    _context.ReplacementOperation.AppendInstruction(OpCodes.Ldarg_1);
                                    break;
                                case 2:
                                    _context.ReplacementOperation.AppendInstruction(OpCodes.Ldarg_2);
                                    break;
                                case 3:
                                    _context.ReplacementOperation.AppendInstruction(OpCodes.Ldarg_3);
                                    break;
                                default:
                                    _context.ReplacementOperation.AppendInstruction(OpCodes.Ldarg);
                                    _context.ReplacementOperation.AppendInstructionOperand(argIndex);
                                    break;
                            }

                            if (dereferenceRequired)
                            {
                                _context.ReplacementOperation.AppendInstruction(dereferenceInstruction);
                                // Ldobj needs the value type token, taken from the resolved
                                // signature's cast target.
                                if (dereferenceInstruction.Code == Code.Ldobj)
                                    _context.ReplacementOperation.AppendInstructionOperand(parameterSignatureResolution.CastToMetadataToken.Token);
                            }
                        }, markDataPointForControlFlow: false);
                }

                argIndex++;
                index++;
            }
        }
        /// <summary>
        /// Picks the indirect load for a by-ref element type. I8 and U8 share Ldind_I8, Char and U2
        /// share Ldind_U2, string and class use Ldind_Ref, and value types and generic instances
        /// use Ldobj. Any other type, Boolean among them, yields null.
        /// </summary>
        private OpCode getDereferencedDataTypeForElementType(CecilCode.ElementType elementType)
        {
            switch (elementType)
            {
                case CecilCode.ElementType.I1:
                    return OpCodes.Ldind_I1;
                case CecilCode.ElementType.I2:
                    return OpCodes.Ldind_I2;
                case CecilCode.ElementType.I4:
                    return OpCodes.Ldind_I4;
                case CecilCode.ElementType.I8:
                case CecilCode.ElementType.U8:
                    return OpCodes.Ldind_I8;
                case CecilCode.ElementType.R4:
                    return OpCodes.Ldind_R4;
                case CecilCode.ElementType.R8:
                    return OpCodes.Ldind_R8;
                case CecilCode.ElementType.U1:
                    return OpCodes.Ldind_U1;
                case CecilCode.ElementType.Char:
                case CecilCode.ElementType.U2:
                    return OpCodes.Ldind_U2;
                case CecilCode.ElementType.U4:
                    return OpCodes.Ldind_U4;
                case CecilCode.ElementType.String:
                case CecilCode.ElementType.Class:
                    return OpCodes.Ldind_Ref;
                case CecilCode.ElementType.ValueType:
                case CecilCode.ElementType.GenericInst:
                    return OpCodes.Ldobj;
            }

            return null;
        }

        /// <summary>
        /// Logs the value produced by a call, a newobj or a field load. The token kind decides how
        /// the name, reference kind and resolved type are found. The reference hash starts from the
        /// member id and, except for newobj, adds the return or field type. Returns false for other
        /// token kinds, for a Boolean result of a member named MoveNext, and for calls that return
        /// by reference. Otherwise the instruction is copied and its result is logged with return.
        /// </summary>
        private bool tryLogMethodOrFieldReturnResult(CilMetadataToken callTarget, Code instructionOpCode)
        {
            CilNullTerminatedString methodNameReference;
            RdiDataReferenceType referenceType;
            CecilCode.ElementType typeSignatureType;
            LoggedDataValueResolvedSignature resolvedReturnType;

            var module = _context.Type.Module;

            FNV64 referenceHashId;

            if (callTarget.TokenType == CecilCode.TokenType.MemberRef)
            {
                var memberRef = module.MemberRefTable.GetRowByIndex(callTarget.TableIndex);
                referenceHashId = new FNV64(memberRef.GetId());

                // newobj yields an instance of the declaring type, so it is named after that type,
                // logged as Object and resolved from the declaring type token.
                if (instructionOpCode == Code.Newobj)
                {
                    methodNameReference = memberRef.ResolveDeclaringTypeShortName();
                    resolvedReturnType = new LoggedDataValueResolvedSignature(_context, module, memberRef.GetReferencedTypeAsMetadataToken(), memberRef.DeclaringTypeIsValueType());
                    typeSignatureType = CecilCode.ElementType.Object;
                }
                else
                {
                    methodNameReference = memberRef.MemberName;
                    var returnType = memberRef.Signature.ReturnType;
                    CilTypeSignature? declaringType = null;

                    // A declaring type signature is passed only when the MemberRef's parent is a
                    // TypeSpec.
                    if (memberRef.ReferencedType.ParentType == CilMemberRefParentType.TypeSpec)
                        declaringType = memberRef.GetReferencedTypeAsTypeSignature();

                    resolvedReturnType = new LoggedDataValueResolvedSignature(_context, module, returnType, declaringType);
                    typeSignatureType = resolvedReturnType.TypeSignature.Value.SignatureType;

                    referenceHashId.AddToHash(returnType);
                }
                
                // A MemberRef may point to a field; its calling convention tells which.
                if (memberRef.Signature.CallingConvention == CilCallingConvention.Field)
                    referenceType = RdiDataReferenceType.Field;
                else
                    referenceType = RdiDataReferenceType.MethodReturnResult;
            }
            else if (callTarget.TokenType == CecilCode.TokenType.MethodSpec)
            {
                var methodSpec = module.MethodSpecTable.GetRowByIndex(callTarget.TableIndex);
                referenceHashId = new FNV64(methodSpec.GetId());
                methodNameReference = methodSpec.MemberName;
                
                var returnType = methodSpec.TemplateMethodSignature.ReturnType;
                var declaringType = methodSpec.TryGetTemplateMethodDeclaringTypeSignature();

                // Unlike the other paths, the method instantiation is passed along with the
                // declaring type signature.
                resolvedReturnType = new LoggedDataValueResolvedSignature(_context, module, returnType, declaringType, methodSpec.Instantiation);
                typeSignatureType = resolvedReturnType.TypeSignature.Value.SignatureType;
                
                referenceHashId.AddToHash(returnType);

                referenceType = RdiDataReferenceType.MethodReturnResult;
            }
            else if (callTarget.TokenType == CecilCode.TokenType.Method)
            {
                var method = module.MethodDefTable.GetRowByIndex(callTarget.TableIndex);
                var methodId = method.GetId();
                referenceHashId = new FNV64(methodId);
                
                referenceType = RdiDataReferenceType.MethodReturnResult;

                if (instructionOpCode == Code.Newobj)
                {
                    var declaringType = method.ResolveDeclaringType();
                    methodNameReference = declaringType.Name;
                    resolvedReturnType = new LoggedDataValueResolvedSignature(_context, module, declaringType.AsMetadataToken(), declaringType.IsValueType);
                    typeSignatureType = CecilCode.ElementType.Object;
                }
                else
                {
                    methodNameReference = method.Name;
                    
                    var returnType = method.Signature.ReturnType;
                    resolvedReturnType = new LoggedDataValueResolvedSignature(_context, module, returnType, null, null);
                    typeSignatureType = returnType.SignatureType;

                    referenceHashId.AddToHash(returnType);
                }
            }
            else if (callTarget.TokenType == CecilCode.TokenType.Field)
            {
                var field = module.FieldTable.GetRowByIndex(callTarget.TableIndex);
                methodNameReference = field.Name;
                var fieldType = field.Signature;

                var fieldId = field.GetId();
                referenceHashId = new FNV64(fieldId);

                referenceType = RdiDataReferenceType.Field;

                // One custom modifier wrapper, such as modreq on a volatile field, is removed so
                // that the underlying type is logged and hashed.
                if (fieldType.SignatureType == CecilCode.ElementType.CModOpt || fieldType.SignatureType == CecilCode.ElementType.CModReqD)
                    fieldType = fieldType.ModifiedType;

                resolvedReturnType = new LoggedDataValueResolvedSignature(_context, module, fieldType, null, null);

                typeSignatureType = fieldType.SignatureType;

                referenceHashId.AddToHash(fieldType);
            }
            else
            {
                return false;
            }

            // Boolean results of MoveNext calls are not logged.
            if (typeSignatureType == CecilCode.ElementType.Boolean && methodNameReference == "MoveNext")
                return false;

            // By-ref returns are skipped only for calls; newobj and field loads carry on.
            if (instructionOpCode == Code.Call || instructionOpCode == Code.Callvirt)
            {
                if (resolvedReturnType.IsByRef)
                    return false;
            }

            _context.ReplacedInstructionNewDebugOffset = _context.ReplacementOperation.CurrentTargetOffset;
            _context.ReplacementOperation.AppendCopiedInstruction(_context.CurrentInstruction);

            logDataValue(methodNameReference, typeSignatureType, resolvedReturnType, referenceHashId.Value, referenceType);

            return true;
        }

        /// <summary>
        /// Emits a method call log at a call or newobj. The hash is seeded with ulong.MaxValue
        /// before the member id is added, so it is seeded differently from the same member's return
        /// value hash. In MoveNext, a builder Await call logs a line end and a state machine exit
        /// instead, and adds no data point. Otherwise a CallingMethodScopeFrameIndex data point is
        /// added. A builder SetResult call then also logs a line end and completion, using the
        /// outer scope's locals.
        /// </summary>
        private void instrumentMethodCall(CilInstruction callInstruction)
        {
            var isAsyncAwait = false;

            var callTarget = callInstruction.GetOperandAsToken();
            var referenceHashId = new FNV64(ulong.MaxValue);

            CilNullTerminatedString methodNameReference;

            var isNewObject = callInstruction.OpCode.Code == Code.Newobj;

            if (callTarget.TokenType == CecilCode.TokenType.MemberRef)
            {
                var memberRef = _context.Type.Module.MemberRefTable.GetRowByIndex(callTarget.TableIndex);
                referenceHashId.AddToHash(memberRef.GetId());

                if (isNewObject)
                    methodNameReference = memberRef.ResolveDeclaringTypeShortName();
                else
                    methodNameReference = memberRef.MemberName;
            }
            else if (callTarget.TokenType == CecilCode.TokenType.Method)
            {
                var method = _context.Type.Module.MethodDefTable.GetRowByIndex(callTarget.TableIndex);
                referenceHashId.AddToHash(method.GetId());

                if (isNewObject)
                    methodNameReference = method.ResolveDeclaringType().Name;
                else
                    methodNameReference = method.Name;
            }
            else if (callTarget.TokenType == CecilCode.TokenType.MethodSpec)
            {
                var methodSpec = _context.Type.Module.MethodSpecTable.GetRowByIndex(callTarget.TableIndex);
                referenceHashId.AddToHash(methodSpec.GetId());

                if (isNewObject)
                    methodNameReference = methodSpec.ResolveDeclaringTypeShortName();
                else
                {
                    methodNameReference = methodSpec.MemberName;

                    // Await detection applies only to MethodSpec tokens; see
                    // isStateMachineAwaitMethod.
                    isAsyncAwait = isStateMachineAwaitMethod(callTarget);
                }
            }
            else
            {
                return;
            }

            if (isAsyncAwait)
            {
                addInstrumentationForControlFlowLineEnd();

                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldarg_0);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
                _context.ReplacementOperation.AppendInstructionOperand(_context.ComponentId);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
                _context.ReplacementOperation.AppendInstructionOperand(_context.RdiOuterScopeTransientId.Value);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
                _context.ReplacementOperation.AppendInstructionOperand(_outerScopeFrameIndexVariable);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
                _context.ReplacementOperation.AppendInstructionOperand(_context.ImportedRuntimeAssembly.LogStateMachineExitToken);

                return;
            }

            // The call data point belongs to the scope on top of the stack, and that scope's frame
            // index is passed to the log call.
            var scopeInternalId = _currentScopeInternalId.Peek();
            var instructionScope = _context.InstructionScopeIndex.ScopesByInternalId[scopeInternalId];

            var domId = new RdiDataReferenceDurableId(RdiDataReferenceType.BrowsableMethodCall, referenceHashId.Value);
            var dataPointId = addDataPoint(domId, RdiDataReferenceDataType.CallingMethodScopeFrameIndex, methodNameReference, true);

            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ComponentId);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(dataPointId);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
            _context.ReplacementOperation.AppendInstructionOperand(instructionScope.ScopeFrameIndexVariable);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ImportedRuntimeAssembly.LogMethodCallToken);

            if (!isAsyncAwait && isStateMachineSetResultMethod(callTarget))
            {
                addInstrumentationForControlFlowLineEnd();

                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldarg_0);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
                _context.ReplacementOperation.AppendInstructionOperand(_context.ComponentId);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
                _context.ReplacementOperation.AppendInstructionOperand(_context.RdiOuterScopeTransientId.Value);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
                _context.ReplacementOperation.AppendInstructionOperand(_outerScopeFrameIndexVariable);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
                _context.ReplacementOperation.AppendInstructionOperand(_outerScopeFrameStartInLogVariable);
                _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
                _context.ReplacementOperation.AppendInstructionOperand(_context.ImportedRuntimeAssembly.LogStateMachineCompletion);
            }
        }

        /// <summary>
        /// True only in MoveNext, for a MemberRef named SetResult on one of the recognised builder
        /// types.
        /// </summary>
        private bool isStateMachineSetResultMethod(CilMetadataToken metadataToken)
        {
            if (!_isStateMachineMoveNext)
                return false;

            if (metadataToken.TokenType != CecilCode.TokenType.MemberRef)
                return false;

            var memberRef = _context.Type.Module.MemberRefTable.GetRowByIndex(metadataToken.TableIndex);

            return isAsyncTaskMethodBuilderMethod(memberRef) && memberRef.MemberName == "SetResult";
        }

        /// <summary>
        /// True only in MoveNext, for an instantiation whose template is a MemberRef on a
        /// recognised builder and whose name starts with Await. This covers AwaitOnCompleted and
        /// AwaitUnsafeOnCompleted.
        /// </summary>
        private bool isStateMachineAwaitMethod(CilMetadataToken metadataToken)
        {
            if (!_isStateMachineMoveNext)
                return false;

            var methodSpec = _context.Type.Module.MethodSpecTable.GetRowByIndex(metadataToken.TableIndex);
            if (methodSpec.TemplateMethod.ParentType != CilMethodDefOrRefType.MemberRef)
                return false;

            var templateMemberRef = _context.Type.Module.MemberRefTable.GetRowByIndex(methodSpec.TemplateMethod.TableIndex);

            if (isAsyncTaskMethodBuilderMethod(templateMemberRef))
                return templateMemberRef.MemberName.StartsWith("Await");

            return false;
        }

        /// <summary>
        /// Recognises builder types by the kind of parent. A TypeDef in this module never matches.
        /// A TypeRef matches the non-generic task builder or the void builder. A TypeSpec matches
        /// only a generic instance whose template is a TypeRef to the generic task builder.
        /// Anything else returns false.
        /// </summary>
        private bool isAsyncTaskMethodBuilderMethod(CilMemberReference memberReference)
        {
            var parentType = memberReference.ReferencedType;

            switch (parentType.ParentType)
            {
                case CilMemberRefParentType.TypeDef:
                    return false;

                case CilMemberRefParentType.TypeRef:
                    
                    var typeRefId = _context.Type.Module.TypeRefTable.GetRowByIndex(parentType.TableIndex).GetId();

                    return typeRefId == AsyncTaskMethodBuilderTypeId || typeRefId == AsyncVoidMethodBuilderTypeId;

                case CilMemberRefParentType.TypeSpec:
                    var typeSpec = _context.Type.Module.TypeSpecTable.GetRowByIndex(parentType.TableIndex);
                    if (typeSpec.SignatureType != CecilCode.ElementType.GenericInst)
                        return false;

                    var templateType = typeSpec.GetGenericTemplateType();
                    if (templateType.ScopeType != CilTypeDefOrRefIndexType.TypeRef)
                        return false;

                    var templateTypeRef = _context.Type.Module.TypeRefTable.GetRowByIndex(templateType.TableIndex);

                    return templateTypeRef.GetId() == GenericAsyncTaskMethodBuilderTypeId;
            }
            return false;
        }

        /// <summary>
        /// At a constrained prefix, the following call is instrumented now, because the prefix must
        /// directly precede its call and no logging may sit between them. The flag stops the call
        /// from being instrumented again when it is reached; its return value can still be logged
        /// then.
        /// </summary>
        private void instrumentConstrainedMethodCall()
        {
            var callInstruction = new CilInstruction(_context.CurrentInstruction.Address + _context.CurrentInstruction.SizeInBytes);

            instrumentMethodCall(callInstruction);

            _constrainedMethodCall = true;
        }

        /// <summary>
        /// Runs before every instruction while Rdi is on, including instructions without a sequence
        /// point. It lowers _lowestCoverageMarkerId to any smaller non-negative marker, so markers
        /// 15, 12 and 14 leave 12, and then updates scopes.
        /// </summary>
        public InstructionInstrumentationResult PreInstrumentCurrentInstruction()
        {
            if (_context.RdiDisabledForMethod || _context.SequencePointIndex == null)
                return InstructionInstrumentationResult.OK;

            if (_context.CoverageMarkerIndex >= 0)
            {
                if (_lowestCoverageMarkerId < 0 || _context.CoverageMarkerIndex < _lowestCoverageMarkerId)
                    _lowestCoverageMarkerId = _context.CoverageMarkerIndex;
            }

            processScopes();

            return InstructionInstrumentationResult.OK;
        }

        /// <summary>
        /// Returns InstructionReplaced when this concern appended a copy of the current
        /// instruction. Only instructions with a sequence point and a non-negative marker are
        /// handled. Parameters are logged at the first such instruction, then any pending by-ref
        /// log is resolved. If that resolution replaced the instruction, no case below runs.
        /// </summary>
        public InstructionInstrumentationResult InstrumentCurrentInstruction()
        {
            var result = InstructionInstrumentationResult.OK;

            if (_context.RdiDisabledForMethod || _context.SequencePointIndex == null || !_context.CurrentSequencePoint.HasValue || _context.CoverageMarkerIndex < 0)
                return result;

            if (!_parameterInitialStatesLogged)
                logInitialParameterValues();

            // This runs only for instructions that pass the early return above, so a pending
            // by-ref log carries over instructions that have no sequence point or marker.
            if (_suspendedArgumentLogOperation.HasValue)
                result = processSuspendedArgumentLogOperation();

            if (result == InstructionInstrumentationResult.OK)
            {
                switch (_context.CurrentInstructionCode)
                {
                    case Code.Constrained:
                        instrumentConstrainedMethodCall();
                        break;

                    // newobj logs the call first and then the created object.
                    case Code.Newobj:
                        instrumentMethodCall(_context.CurrentInstruction);
                        if (tryLogMethodOrFieldReturnResult(_context.CurrentInstruction.GetOperandAsToken(), _context.CurrentInstructionCode))
                            result = InstructionInstrumentationResult.InstructionReplaced;
                        break;

                    case Code.Call:
                    case Code.Callvirt:
                        // Calls that the context marks as runtime async await are left entirely
                        // alone.
                        if (_context.IsRuntimeAsyncAwait)
                            break;

                        if (_constrainedMethodCall)
                            _constrainedMethodCall = false;
                        else
                            instrumentMethodCall(_context.CurrentInstruction);

                        if (tryLogMethodOrFieldReturnResult(_context.CurrentInstruction.GetOperandAsToken(), _context.CurrentInstructionCode))
                            result = InstructionInstrumentationResult.InstructionReplaced;

                        break;

                    case Code.Ldfld:
                    case Code.Ldsfld:
                        if (tryLogMethodOrFieldReturnResult(_context.CurrentInstruction.GetOperandAsToken(), _context.CurrentInstructionCode))
                            result = InstructionInstrumentationResult.InstructionReplaced;
                        break;

                    case Code.Ldloc_0:
                        if (tryLogLocalVariable(0))
                            result = InstructionInstrumentationResult.InstructionReplaced;
                        break;

                    case Code.Ldloc_1:
                        if (tryLogLocalVariable(1))
                            result = InstructionInstrumentationResult.InstructionReplaced;
                        break;

                    case Code.Ldloc_2:
                        if (tryLogLocalVariable(2))
                            result = InstructionInstrumentationResult.InstructionReplaced;
                        break;

                    case Code.Ldloc_3:
                        if (tryLogLocalVariable(3))
                            result = InstructionInstrumentationResult.InstructionReplaced;
                        break;

                    case Code.Ldloc_S:
                        if (tryLogLocalVariable(_context.CurrentInstruction.GetOperandAsByte()))
                            result = InstructionInstrumentationResult.InstructionReplaced;
                        break;

                    case Code.Ldloc:
                        if (tryLogLocalVariable((ushort)_context.CurrentInstruction.GetOperandAsShort()))
                            result = InstructionInstrumentationResult.InstructionReplaced;
                        break;

                    // Address loads are not replaced, and the result stays OK. The logging pushes
                    // the local's value itself with ldloc and consumes it, so the return value of
                    // tryLogLocalVariable is ignored here.
                    case Code.Ldloca:
                        var varIndex = (ushort)_context.CurrentInstruction.GetOperandAsShort();
                        tryLogLocalVariable(varIndex, false, false, () =>
                        {
                            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
                            _context.ReplacementOperation.AppendInstructionOperand(varIndex);
                        });
                        break;

                    case Code.Ldloca_S:
                        var varIndexByte = _context.CurrentInstruction.GetOperandAsByte();
                        tryLogLocalVariable(varIndexByte, false, false, () =>
                        {
                            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc_S);
                            _context.ReplacementOperation.AppendInstructionOperand(varIndexByte);
                        });
                        break;

                    case Code.Ldarg_0:
                        if (tryLogArgument(0))
                            result = InstructionInstrumentationResult.InstructionReplaced;
                        break;

                    case Code.Ldarg_1:
                        if (tryLogArgument(1))
                            result = InstructionInstrumentationResult.InstructionReplaced;
                        break;

                    case Code.Ldarg_2:
                        if (tryLogArgument(2))
                            result = InstructionInstrumentationResult.InstructionReplaced;
                        break;

                    case Code.Ldarg_3:
                        if (tryLogArgument(3))
                            result = InstructionInstrumentationResult.InstructionReplaced;
                        break;

                    case Code.Ldarg_S:
                        if (tryLogArgument(_context.CurrentInstruction.GetOperandAsByte()))
                            result = InstructionInstrumentationResult.InstructionReplaced;
                        break;

                    case Code.Ldarg:
                        if (tryLogArgument((ushort)_context.CurrentInstruction.GetOperandAsShort()))
                            result = InstructionInstrumentationResult.InstructionReplaced;
                        break;

                    // Argument addresses work the same way. The pre-log load uses the raw index,
                    // including this, while tryLogArgument adjusts only its own copy of the index.
                    case Code.Ldarga:
                        var argIndex = (ushort)_context.CurrentInstruction.GetOperandAsShort();
                        tryLogArgument(argIndex, false, false, () =>
                        {
                            _context.ReplacedInstructionNewDebugOffset = _context.ReplacementOperation.CurrentTargetOffset;
                            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldarg);
                            _context.ReplacementOperation.AppendInstructionOperand(argIndex);
                        });
                        break;

                    case Code.Ldarga_S:
                        var argIndexByte = _context.CurrentInstruction.GetOperandAsByte();
                        tryLogArgument(argIndexByte, false, false, () =>
                        {
                            _context.ReplacedInstructionNewDebugOffset = _context.ReplacementOperation.CurrentTargetOffset;
                            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldarg_S);
                            _context.ReplacementOperation.AppendInstructionOperand(argIndexByte);
                        });
                        break;
                }
            }

            // A control-flow line is declared for every marked source line instruction that gets
            // this far, whether or not anything was logged.
            if (_context.IsMarkedSourceLine && _context.ComponentStructure.ControlFlowLines != null)
                updateControlFlowIndexForCurrentInstruction();

            return result;
        }

        /// <summary>
        /// If the current instruction is an indirect load, it is appended (with its token for
        /// ldobj). The dereferenced value is then logged with the suspended settings, replacing the
        /// instruction. Any other instruction drops the pending log without logging.
        /// </summary>
        private InstructionInstrumentationResult processSuspendedArgumentLogOperation()
        {
            switch(_context.CurrentInstructionCode)
            {
                case Code.Ldind_I1:
                case Code.Ldind_I2:
                case Code.Ldind_I4:
                case Code.Ldind_I8:
                case Code.Ldind_R4:
                case Code.Ldind_R8:
                case Code.Ldind_Ref:
                case Code.Ldind_U1:
                case Code.Ldind_U2:
                case Code.Ldind_U4:
                case Code.Ldobj:
                    if (_suspendedArgumentLogOperation.HasValue)
                    {
                        _context.ReplacementOperation.AppendInstruction(_context.CurrentInstruction.OpCode);

                        if (_context.CurrentInstructionCode == Code.Ldobj)
                            _context.ReplacementOperation.AppendInstructionOperand(_context.CurrentInstruction.GetOperandAsToken().Token);

                        var op = _suspendedArgumentLogOperation.Value;
                        logDataValue(op.DataPointName, op.DataValueType, op.ResolvedSignature, op.Hash, RdiDataReferenceType.InternalParameter, op.LogWithReturn, op.AddPreLogInstructions);
                        _suspendedArgumentLogOperation = null;

                        return InstructionInstrumentationResult.InstructionReplaced;
                    }
                    break;

                default:
                    _suspendedArgumentLogOperation = null;
                    break;
            }

            return InstructionInstrumentationResult.OK;
        }

        /// <summary>
        /// Anchors the current marked line to whichever is closer in markers: the latest
        /// control-flow data point or the outer scope's first line. For example, marker 30 with the
        /// data point at 27 and the lowest marker at 20 gives distances 3 and 10, so the line is
        /// recorded as 3 after that data point. Ties go to the data point.
        /// </summary>
        private void updateControlFlowIndexForCurrentInstruction()
        {
            var distanceFromLastMarkerFromMostRecentlyDiscoveredDataPoint = Math.Abs(_mostRecentlyDiscoveredDataPointCoverageMarkerIndex - _context.CoverageMarkerIndex);
            var distanceFromLastMarkerFromOuterScopeLine = Math.Abs(_lowestCoverageMarkerId - _context.CoverageMarkerIndex);

            _context.ComponentStructure.ControlFlowLines.DeclareControlFlowLine(_context.CoverageMarkerIndex,
                                                                                       _context.RdiOuterScopeTransientId.Value,
                                                                                       distanceFromLastMarkerFromMostRecentlyDiscoveredDataPoint <= distanceFromLastMarkerFromOuterScopeLine
                                                                                           ? new RdiControlFlowLineDurableId(_mostRecentlyDiscoveredDataPoint, (short)(_context.CoverageMarkerIndex - _mostRecentlyDiscoveredDataPointCoverageMarkerIndex))
                                                                                           : new RdiControlFlowLineDurableId(_outerScopeDurableId, (short)(_context.CoverageMarkerIndex - _lowestCoverageMarkerId)));
        }

        /// <summary>
        /// Closes the outer scope at the end of the method, using the ending slot at the code size
        /// offset. It does nothing when no scope ends there, when the stack is empty, or when the
        /// highest marker is not below EndingScopes.TotalLinesOfCode.
        /// </summary>
        private void addTopLevelScope()
        {
            var instructionScopeToEnd = _context.InstructionScopeIndex.ScopesByEndingInstructionOffset[(int)_context.Method.Body.CodeSizeInBytes];

            if (instructionScopeToEnd.TransientId == 0)
                return;

            if (_currentScopeInternalId.Count == 0)
                return;

            if (_highestCoverageMarkerId < _context.ComponentStructure.EndingScopes.TotalLinesOfCode)
                finaliseScope(instructionScopeToEnd);
        }

        /// <summary>
        /// No work is done here; scope closing happens in FinaliseMethod.
        /// </summary>
        public void CompleteMethodInstrumentation()
        {
            
        }

        /// <summary>
        /// Throws when a by-ref argument log is still pending at the end of the method. Otherwise
        /// it closes the outer scope, unless Rdi is disabled.
        /// </summary>
        public void FinaliseMethod()
        {
            if (_suspendedArgumentLogOperation != null)
                throw new Exception("Unrealised argument suspension in method: " + _context.Method);

            if (_context.RdiDisabledForMethod)
                return;

            addTopLevelScope();
        }
    }
}
