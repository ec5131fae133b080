/*
 * Emits, at the start of every instance constructor, a call that reports that an instance of the
 * declaring class was constructed. BeginMethodInstrumentation registers the type with the output
 * and caches the returned list index. AddInitialInstructions then pushes the component id and that
 * index before calling the imported MarkClassInstanceConstructed method, so Begin must run before
 * the initial instructions for each method. The remaining hooks do nothing, and
 * MinimumStackSizeNeeded of 2 matches the two pushed arguments.
 */
using System;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.CecilCode;

namespace nCrunch.Compiler.StaticManipulation.InstrumentationConcerns
{
    public class ClassCoverageInstrumentationConcern : IInstrumentationConcern
    {
        /// <summary>
        /// Null whenever the current method is not an instance constructor, which makes
        /// AddInitialInstructions emit nothing.
        /// </summary>
        private int? _constructorClassIndex;
        private uint _methodTableIndex;

        public bool CheckDoesApplyForAssembly(CilAssembly assembly)
        {
            return true;
        }

        public void BeginTypeInstrumentation(CilTypeDefinition type)
        {
        }

        public void BeginMethodInstrumentation(MethodInstrumentationContext context)
        {
            // Only a change of method row resets this state, so a repeated call for the same
            // method keeps the cached index instead of adding the class to the output again.
            if (context.Method.TableRowIndex != _methodTableIndex)
            {
                _methodTableIndex = context.Method.TableRowIndex;
                _constructorClassIndex = null;

                if (context.IsInstanceConstructor)
                    _constructorClassIndex = (int)context.Output.AddClassReturningListIndex(context.Type.GetId());
            }
        }

        public void AddInitialInstructions(MethodInstrumentationContext context)
        {
            if (!_constructorClassIndex.HasValue)
                return;

            context.ReplacementOperation.MarkCurrentOffsetAsDebugIgnored();

            context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            context.ReplacementOperation.AppendInstructionOperand(context.ComponentId);

            context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            context.ReplacementOperation.AppendInstructionOperand((uint)_constructorClassIndex.Value);

            context.ReplacementOperation.AppendInstruction(OpCodes.Call);
            context.ReplacementOperation.AppendInstructionOperand(context.ImportedRuntimeAssembly.MarkClassInstanceConstructedMethodToken);
        }

        public InstructionInstrumentationResult PreInstrumentCurrentInstruction()
        {
            return InstructionInstrumentationResult.OK;
        }

        public InstructionInstrumentationResult InstrumentCurrentInstruction()
        {
            return InstructionInstrumentationResult.OK;
        }

        public void CompleteMethodInstrumentation()
        {
        }

        public void FinaliseMethod()
        {
        }

        public ushort MinimumStackSizeNeeded => 2;
    }
}
