/*
 * Blocks instrumentation of methods that call a StartRecording member reference, in assemblies
 * that reference the TypeMock RecorderManager type. CheckDoesApplyForAssembly finds that member
 * and stores its MemberRef row index. InstrumentCurrentInstruction then reports CannotInstrument
 * for any plain call whose operand is that row. No code is emitted.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.CecilCode;

namespace nCrunch.Compiler.StaticManipulation.InstrumentationConcerns
{
    public class TypeMockInstrumentationConcern : IInstrumentationConcern
    {
        private uint _typeMockStartRecordingMemberRefTableIndex;
        private MethodInstrumentationContext _context;

        public void BeginTypeInstrumentation(CilTypeDefinition type)
        {
        }

        public bool CheckDoesApplyForAssembly(CilAssembly assembly)
        {
            // Looked up by generated type id. Without this type reference, the concern does not
            // apply to the assembly.
            var recorderType = assembly.Module.TypeRefTable.GetTypeReferenceById(CilTypeIdGenerator.GenerateTypeId("TypeMock", "RecorderManager"));

            if (recorderType == null)
                return false;

            // Takes the first MemberRef named StartRecording, whatever type declares it, and stops
            // there.
            foreach (var memberRef in assembly.Module.MemberRefTable)
            {
                if (memberRef.MemberName != "StartRecording")
                    continue;

                _typeMockStartRecordingMemberRefTableIndex = memberRef.TableRowIndex;
                return true;
            }

            return false;
        }

        public void AddInitialInstructions(MethodInstrumentationContext context)
        {
        }

        public void BeginMethodInstrumentation(MethodInstrumentationContext context)
        {
            _context = context;
        }

        public InstructionInstrumentationResult PreInstrumentCurrentInstruction()
        {
            return InstructionInstrumentationResult.OK;
        }

        public InstructionInstrumentationResult InstrumentCurrentInstruction()
        {
            // An index of 0 means no StartRecording reference was found, so every instruction
            // passes.
            if (_typeMockStartRecordingMemberRefTableIndex > 0 && isTypeMockRecordingCall())
                return InstructionInstrumentationResult.CannotInstrument;

            return InstructionInstrumentationResult.OK;
        }

        private bool isTypeMockRecordingCall()
        {
            // Only call is matched; callvirt and other opcodes pass through.
            if (_context.CurrentInstructionCode != OpCodes.Call.Code)
                return false;

            var operandToken = _context.CurrentInstruction.GetOperandAsToken();

            // The stored index is a MemberRef row, so operands of any other token type cannot
            // match it.
            if (operandToken.TokenType != Cil.CecilCode.TokenType.MemberRef)
                return false;

            return operandToken.TableIndex == _typeMockStartRecordingMemberRefTableIndex;
        }

        public void FinaliseMethod()
        {
        }

        public void CompleteMethodInstrumentation()
        {
        }

        public ushort MinimumStackSizeNeeded => 0;
    }
}
