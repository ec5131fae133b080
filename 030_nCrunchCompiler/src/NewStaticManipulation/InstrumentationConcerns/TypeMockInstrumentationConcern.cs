/*
 * Refuses to instrument any method that calls a member named VerifyNoOutstandingExpectations, and
 * only in assemblies that reference a particular type. CheckDoesApplyForAssembly must run first:
 * it finds that member's MemberRef row and stores its index. InstrumentCurrentInstruction then
 * compares each call's operand against that index, after BeginMethodInstrumentation has bound the
 * context.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Compiler.NewStaticManipulation.InstrumentationConcerns
{
    public class TypeMockInstrumentationConcern : IInstrumentationConcern
    {
        /// <summary>
        /// MemberRef row index of the verify method; zero means none was found, which turns the
        /// check off.
        /// </summary>
        private uint _typeMockVerifyMethodTableIndex;
        private MethodInstrumentationContext _context;

        public bool CheckDoesApplyForAssembly(CilAssembly assembly)
        {
            // Assemblies without this type reference, looked up by its generated type id, are not
            // affected.
            if (!assembly.Module.TypeRefTable.GetTypeReferenceById(CilTypeIdGenerator.GenerateTypeId("TYPE_NAMESPACE_PLACEHOLDER", "TYPE_NAME_PLACEHOLDER")).HasValue)
                return false;

            // The first MemberRef with that name wins; later members sharing the name are not
            // recorded.
            foreach (var memberRef in assembly.Module.MemberRefTable)
            {
                if (memberRef.MemberName == "VerifyNoOutstandingExpectations")
                {
                    _typeMockVerifyMethodTableIndex = memberRef.TableRowIndex;
                    return true;
                }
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

        public InstructionInstrumentationResult InstrumentCurrentInstruction()
        {
            if (_typeMockVerifyMethodTableIndex > 0 && CurrentInstructionIsTypeMockVerifyCall())
                return InstructionInstrumentationResult.CannotInstrument;

            return InstructionInstrumentationResult.OK;
        }

        /// <summary>
        /// Only a plain call whose MemberRef token points at the recorded row matches; callvirt or
        /// a MethodDef token does not.
        /// </summary>
        private bool CurrentInstructionIsTypeMockVerifyCall()
        {
            if (_context.CurrentInstructionCode != OpCodes.Call.Code)
                return false;

            var operand = _context.CurrentInstruction.GetOperandAsToken();
            if (operand.TokenType != TokenType.MemberRef)
                return false;

            return operand.TableIndex == _typeMockVerifyMethodTableIndex;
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
