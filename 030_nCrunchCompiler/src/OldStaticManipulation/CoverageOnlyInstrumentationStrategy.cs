using Mono.Cecil;
using Mono.Cecil.Cil;

namespace nCrunch.Compiler.OldStaticManipulation
{
	/// <summary>
	/// Emits coverage instrumentation that calls `MarkCodeCoverage` before instrumented
	/// instructions and, when enabled, prepends a stack-space check at the start of each
	/// manipulated method body. It can serve both as the code-manipulation strategy and as the
	/// weaving strategy.
	/// </summary>
	public class CoverageOnlyInstrumentationStrategy : IInstrumentationStrategy
	{
		public CoverageOnlyInstrumentationStrategy(IInstrumentationImportMethodSet instrumentationMethods, bool detectStackOverflow)
		{
			this.detectStackOverflow = detectStackOverflow;
			markCoverageMethod = instrumentationMethods.MarkCodeCoverageMethod;
			ensureStackSpaceExistsMethod = instrumentationMethods.EnsureStackSpaceExistsMethod;
		}

		/// <summary>
		/// Reads `Instructions[0]`, so the method body must contain at least one instruction.
		/// </summary>
		private void AddStackOverflowDetectionCode(MethodBody methodBody, InstructionProcessor iLEditor)
		{
			var firstInstruction = methodBody.Instructions[0];

			iLEditor.PrependInstructions(firstInstruction,
				0,
				new[] { iLEditor.UnderylingProcessor.Create(OpCodes.Call, ensureStackSpaceExistsMethod) });
		}

		public void InitiateMethodManipulation(MethodDefinition method)
		{
		}

		public void ManipulateMethodStructure(MethodDefinition method, InstructionProcessor processor, int componentId)
		{
			if (detectStackOverflow)
				AddStackOverflowDetectionCode(method.Body, processor);
		}

		/// <summary>
		/// For component 3 and marker 17, this yields `ldc.i4 3`, `ldc.i4 17`, `call
		/// MarkCodeCoverage`, which is equivalent to calling `MarkCodeCoverage(3, 17)`.
		/// </summary>
		public System.Collections.Generic.IList<Instruction> GetPreInstructionInstrumentation(ILProcessor ilProcessor, int componentId, int coverageMarkerIndex)
		{
			var instructions = new System.Collections.Generic.List<Instruction>();
			instructions.Add(ilProcessor.Create(OpCodes.Ldc_I4, componentId));
			instructions.Add(ilProcessor.Create(OpCodes.Ldc_I4, coverageMarkerIndex));
			instructions.Add(ilProcessor.Create(OpCodes.Call, markCoverageMethod));
			return instructions;
		}

		private MethodReference markCoverageMethod;
		private readonly MethodReference ensureStackSpaceExistsMethod;
		private bool detectStackOverflow;
	}
}
