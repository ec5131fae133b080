/*
 * Forwards every instrumentation callback to its sub-concerns. For runtime-async methods that have
 * RDI enabled and an outer scope id, it also adds pause and resume logging around calls to
 * AsyncHelpers.Await, AwaitAwaiter and UnsafeAwaitAwaiter. Before each such call it logs a pause,
 * keeps the returned position in a local and sets an await-pending flag. A guarded resume log then
 * runs after the call, at the start of every exception handler and filter, and at method end. The
 * guard fires only while the flag is set, and clears it. Await detection is cached per metadata
 * token and reset whenever the module changes.
 */
using System.Collections.Generic;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Compiler.StaticManipulation.InstrumentationConcerns;

public class RdiLocatedScope
{
    public int CoverageMarkerIndex;
    public RdiScope Scope;
}

public class RuntimeAsyncInstrumentationConcern : IInstrumentationConcern
{
    /// <summary>
    /// Compared with a member reference's declaring type id to confirm that an await method really
    /// belongs to AsyncHelpers.
    /// </summary>
    private static readonly ulong _asyncHelpersTypeId = CilTypeIdGenerator.GenerateTypeId("System.Runtime.CompilerServices", "AsyncHelpers");

    private readonly IInstrumentationConcern[] _subConcerns;
    /// <summary>
    /// Start offsets of handlers and filters, sorted ascending. Duplicates can occur when several
    /// clauses share a handler.
    /// </summary>
    private readonly List<uint> _handlerOffsets = [];
    /// <summary>
    /// Keyed by raw token value, which only identifies a member within one module. This is why it
    /// is cleared when the module changes.
    /// </summary>
    private readonly Dictionary<uint, bool> _awaitCallsByToken = [];

    private CilModule _module;

    private MethodInstrumentationContext _context;
    private bool _trackContinuation;
    private ushort _awaitPendingVariable;
    private ushort _pausePositionVariable;
    private int _handlerOffsetIndex;
    /// <summary>
    /// Next handler start to watch for. uint.MaxValue serves as the sentinel meaning no handler
    /// start remains.
    /// </summary>
    private uint _nextHandlerOffset;

    public RuntimeAsyncInstrumentationConcern(params IInstrumentationConcern[] subConcerns)
    {
        _subConcerns = subConcerns;
    }

    public bool CheckDoesApplyForAssembly(CilAssembly assembly) => true;

    public void BeginTypeInstrumentation(CilTypeDefinition type)
    {
        // Reference comparison, so consecutive types from the same module keep the cached await
        // results.
        if (!ReferenceEquals(_module, type.Module))
        {
            _module = type.Module;
            _awaitCallsByToken.Clear();
        }

        foreach (var concern in _subConcerns)
            concern.BeginTypeInstrumentation(type);
    }

    public void BeginMethodInstrumentation(MethodInstrumentationContext context)
    {
        _context = context;
        // Reset before the sub-concerns begin, so none of them sees a flag left over from the
        // previous method.
        context.IsRuntimeAsyncAwait = false;
        _handlerOffsets.Clear();
        _handlerOffsetIndex = 0;
        _nextHandlerOffset = uint.MaxValue;

        foreach (var concern in _subConcerns)
            concern.BeginMethodInstrumentation(context);

        // All three conditions are required. loadFrameIdentity reads
        // RdiOuterScopeTransientId.Value, which is only valid when it HasValue.
        _trackContinuation = context.Method.IsRuntimeAsync &&
                             !context.RdiDisabledForMethod &&
                             context.RdiOuterScopeTransientId.HasValue;

        if (!_trackContinuation)
            return;

        // These two locals exist only in tracked methods, so every emitted resume or pause
        // sequence must stay behind _trackContinuation.
        _awaitPendingVariable = context.ReplacementOperation.AppendVariable(ElementType.Boolean);
        _pausePositionVariable = context.ReplacementOperation.AppendVariable(ElementType.I8);

        var body = context.Method.Body;
        if (body.HasExceptionHandlers)
        {
            foreach (var handler in body.ExceptionHandlers)
            {
                // A handler start is a resume point: an exception thrown from an awaited call
                // skips the resume emitted after that call, so entering a handler must log it
                // instead.
                _handlerOffsets.Add(handler.HandlerOffset);
                if (handler.Flags == CilExceptionHandlerType.FilterClause)
                    _handlerOffsets.Add(handler.FilterOffset);
            }
        }
        // Sorting lets a single forward index follow the handlers. This relies on instructions
        // being visited in ascending offset order, because only equality with the next offset is
        // tested.
        _handlerOffsets.Sort();
        if (_handlerOffsets.Count > 0)
            _nextHandlerOffset = _handlerOffsets[0];
    }

    public void AddInitialInstructions(MethodInstrumentationContext context)
    {
        if (_trackContinuation)
        {
            // Starts the pending flag at false, so a handler reached before any await logs
            // nothing.
            context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4_0);
            storeVariable(_awaitPendingVariable);
        }

        foreach (var concern in _subConcerns)
            concern.AddInitialInstructions(context);
    }

    public InstructionInstrumentationResult PreInstrumentCurrentInstruction()
    {
        // On reaching a handler or filter start, the guarded resume is emitted ahead of that
        // instruction's own code.
        if (_trackContinuation && _context.CurrentOffset == _nextHandlerOffset)
        {
            resumeAwait();

            // Skips duplicate entries. With offsets 0x10, 0x10 and 0x30, reaching 0x10 advances
            // the index from 0 to 2, leaving 0x30 as the next offset.
            do
            {
                _handlerOffsetIndex++;
            } while (_handlerOffsetIndex < _handlerOffsets.Count && _handlerOffsets[_handlerOffsetIndex] == _nextHandlerOffset);

            _nextHandlerOffset = _handlerOffsetIndex < _handlerOffsets.Count ? _handlerOffsets[_handlerOffsetIndex] : uint.MaxValue;
        }

        // Set before the sub-concerns run, so their pre- and main steps can see that this call is
        // an await.
        _context.IsRuntimeAsyncAwait = _trackContinuation && _context.CurrentInstructionCode == Code.Call && isAwaitCall();

        // Results are ranked by enum order, and the highest one from any sub-concern is returned.
        var highestResult = InstructionInstrumentationResult.OK;

        foreach (var concern in _subConcerns)
        {
            var result = concern.PreInstrumentCurrentInstruction();

            if (result > highestResult)
                highestResult = result;
        }

        return highestResult;
    }

    private bool isAwaitCall()
    {
        var token = _context.CurrentInstruction.GetOperandAsToken();

        // Only MemberRef and MethodSpec operands can name AsyncHelpers here. Any other token
        // returns false without being cached.
        switch (token.TokenType)
        {
            case TokenType.MemberRef:
            case TokenType.MethodSpec:
                if (_awaitCallsByToken.TryGetValue(token.Token, out bool isAwait))
                    return isAwait;

                isAwait = isAwaitMethod(token);
                // Both positive and negative answers are cached, so each token is resolved once
                // per module.
                _awaitCallsByToken.Add(token.Token, isAwait);
                return isAwait;
        }

        return false;
    }

    private bool isAwaitMethod(CilMetadataToken token)
    {
        if (token.TokenType == TokenType.MethodSpec)
        {
            // A generic instantiation is reduced to its template method. A template defined in
            // this module cannot be AsyncHelpers, so it is rejected.
            var templateMethod = _module.MethodSpecTable.GetRowByIndex(token.TableIndex).TemplateMethod;

            if (templateMethod.ParentType != CilMethodDefOrRefType.MemberRef)
                return false;

            token = new CilMetadataToken(TokenType.MemberRef, templateMethod.TableIndex);
        }

        if (token.TokenType != TokenType.MemberRef)
            return false;

        var memberRef = _module.MemberRefTable.GetRowByIndex(token.TableIndex);
        var name = memberRef.MemberName;

        // The name alone is not enough; the declaring type id must also match AsyncHelpers.
        return (name == "Await" || name == "AwaitAwaiter" || name == "UnsafeAwaitAwaiter") &&
               memberRef.GetReferencedTypeId() == _asyncHelpersTypeId;
    }

    public InstructionInstrumentationResult InstrumentCurrentInstruction()
    {
        var highestResult = InstructionInstrumentationResult.OK;

        foreach (var concern in _subConcerns)
        {
            var result = concern.InstrumentCurrentInstruction();

            if (result > highestResult)
                highestResult = result;
        }

        // Pause logging is only added when every sub-concern left the instruction unchanged. Any
        // other result is passed through untouched.
        if (!_context.IsRuntimeAsyncAwait || highestResult != InstructionInstrumentationResult.OK)
            return highestResult;

        // Pushes component id, outer scope transient id and frame index. It then calls the pause
        // logger, stores its result as the pause position and sets the pending flag to 1.
        loadFrameIdentity();
        call(_context.ImportedRuntimeAssembly.LogRuntimeAsyncPauseToken);
        storeVariable(_pausePositionVariable);
        _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4_1);
        storeVariable(_awaitPendingVariable);

        // Points the debug mapping at the copied await call rather than at the logging that
        // precedes it.
        _context.ReplacedInstructionNewDebugOffset = _context.ReplacementOperation.CurrentTargetOffset;
        _context.ReplacementOperation.AppendCopiedInstruction(_context.CurrentInstruction);

        // Resumes right after the awaited call returns normally.
        resumeAwait();

        return InstructionInstrumentationResult.InstructionReplaced;
    }

    private void resumeAwait()
    {
        // Emits "if pending: log resume with frame identity and pause position, then clear
        // pending". The brfalse operand is written as 0 and patched afterwards.
        loadVariable(_awaitPendingVariable);
        _context.ReplacementOperation.AppendInstruction(OpCodes.Brfalse);
        var branchOffset = _context.ReplacementOperation.CurrentTargetOffset;
        _context.ReplacementOperation.AppendInstructionOperand(0u);

        loadFrameIdentity();
        loadVariable(_pausePositionVariable);
        call(_context.ImportedRuntimeAssembly.LogRuntimeAsyncResumeToken);
        _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4_0);
        storeVariable(_awaitPendingVariable);

        // The branch is relative to the end of its 4-byte operand. With the operand at 100 and
        // code ending at 130, the value is 130 - 100 - 4 = 26, landing at 104 + 26 = 130.
        _context.ReplacementOperation.RewriteReplacementDataAtPosition(branchOffset, _context.ReplacementOperation.CurrentTargetOffset - branchOffset - 4);
    }

    private void loadFrameIdentity()
    {
        _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
        _context.ReplacementOperation.AppendInstructionOperand(_context.ComponentId);
        _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
        _context.ReplacementOperation.AppendInstructionOperand(_context.RdiOuterScopeTransientId.Value);
        // The third identity value is the frame index local supplied by the context.
        loadVariable(_context.RdiOuterScopeFrameIndexVariable);
    }

    private void loadVariable(ushort variable)
    {
        _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
        _context.ReplacementOperation.AppendInstructionOperand(variable);
    }

    private void storeVariable(ushort variable)
    {
        _context.ReplacementOperation.AppendInstruction(OpCodes.Stloc);
        _context.ReplacementOperation.AppendInstructionOperand(variable);
    }

    private void call(uint token)
    {
        _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
        _context.ReplacementOperation.AppendInstructionOperand(token);
    }

    public void FinaliseMethod()
    {
        // A final guarded resume at method end covers an await that was paused but never resumed
        // on the paths above. When this concern is a sub-concern of
        // TryFinallyInstrumentationConcern, it lands inside that concern's finally block.
        if (_trackContinuation)
            resumeAwait();

        foreach (var concern in _subConcerns)
            concern.FinaliseMethod();
    }

    public void CompleteMethodInstrumentation()
    {
        foreach (var concern in _subConcerns)
            concern.CompleteMethodInstrumentation();
    }

    /// <summary>
    /// The largest need among the sub-concerns and this concern's own pushes, since they never
    /// stack their pushes together.
    /// </summary>
    public ushort MinimumStackSizeNeeded
    {
        get
        {
            ushort minimumStackSize = 0;

            foreach (var concern in _subConcerns)
            {
                var concernMinimumStackSize = concern.MinimumStackSizeNeeded;

                if (concernMinimumStackSize > minimumStackSize)
                    minimumStackSize = concernMinimumStackSize;
            }

            // Resume logging pushes the three frame identity values plus the pause position.
            if (_trackContinuation && minimumStackSize < 4)
                minimumStackSize = 4;

            // For example, sub-concerns needing 2 and 6 give 6; with tracking on, 6 already covers
            // the 4 needed here.
            return minimumStackSize;
        }
    }
}
