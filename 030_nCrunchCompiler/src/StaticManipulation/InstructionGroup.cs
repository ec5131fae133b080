/*
 * Collects a run of consecutive IL instructions from one method body that share a source position,
 * so coverage instrumentation can be inserted once ahead of the run. A caller feeds instructions
 * in order through TryAddInstruction, and a false return means that instruction must open a new
 * group. CanBeInstrumented decides whether the group gets a marker. InstrumentInstructions then
 * prepends the strategy's instructions through the shared InstructionProcessor.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using nCrunch.Reflection;

namespace nCrunch.Compiler.StaticManipulation
{
	internal class InstructionGroup
	{
		public InstructionGroup(MethodDefinition method, InstructionProcessor processor)
		{
			_body = method.Body;
			_processor = processor;

			_instructions = new List<Instruction>();

			ClassMethodId = ClassMethodSignature.ComputeId(method.DeclaringType.ConventionalFullName,
				method.Name,
				method.Parameters.Select(p => p.ParameterType.FullName));
		}

		/// <summary>
		/// The first instruction is always accepted and fixes CommonSequencePoint, which may be
		/// null, and FirstInstructionIndex; every later instruction is compared against that point.
		/// </summary>
		public bool TryAddInstruction(Instruction instruction, int instructionIndex)
		{
			if (_instructions.Count == 0)
			{
				_instructions.Add(instruction);
				CommonSequencePoint = instruction.SequencePoint;
				FirstInstructionIndex = instructionIndex;

				if (instruction.OpCode == OpCodes.Tail)
					_isTailGroup = true;

				return true;
			}

			// Once a tail prefix is in the group, instructions up to its call are absorbed, so no new
			// group starts between the prefix and its call.
			if (_isTailGroup)
			{
				_instructions.Add(instruction);
				if (instruction.OpCode.FlowControl == FlowControl.Call)
					_isTailGroup = false;
				return true;
			}

			if (!instructionNeedsNewGroup(instruction))
			{
				_instructions.Add(instruction);
				if (instruction.OpCode == OpCodes.Tail)
					_isTailGroup = true;
				return true;
			}

			return false;
		}

		public SequencePoint CommonSequencePoint { get; protected set; }

		public ulong ClassMethodId { get; private set; }

		public bool ContainsInstructions
		{
			get { return _instructions.Count > 0; }
		}

		public int InstructionCount
		{
			get { return _instructions.Count; }
		}

		public int FirstInstructionIndex { get; set; }

		public IList<Instruction> Instructions
		{
			get { return _instructions; }
		}

		public bool CanBeInstrumented
		{
			get { return CommonSequencePoint != null && CommonSequencePoint.StartLine != ManipulationConsts.DebuggerIgnore && !IsInsideTypeMockRecordSection; }
		}

	    public bool IsInsideTypeMockRecordSection { get; set; }

	    /// <summary>
	    /// A new group starts only for an instruction with a real sequence point whose start line,
	    /// start column or document differs from the group's; instructions with no sequence point,
	    /// or marked DebuggerIgnore, stay in the current group, and when the group's own point is
	    /// null any real sequence point starts a new one.
	    /// </summary>
	    private bool instructionNeedsNewGroup(Instruction instruction)
		{
			return instruction.SequencePoint != null
			       && instruction.SequencePoint.StartLine != ManipulationConsts.DebuggerIgnore
			       && (CommonSequencePoint == null
			           || CommonSequencePoint.StartLine != instruction.SequencePoint.StartLine
			           || CommonSequencePoint.StartColumn != instruction.SequencePoint.StartColumn
			           || CommonSequencePoint.Document != instruction.SequencePoint.Document);
		}

		/// <summary>
		/// Earlier groups' insertions shift indices, so the insert position adds the running total:
		/// index 10 after 6 inserted becomes 16, and the total then grows by this group's count.
		/// First() throws on an empty group.
		/// </summary>
		public void InstrumentInstructions(IInstrumentationStrategy strategy, int componentId, int coverageMarkerIndex, ref int totalInstructionsInserted)
		{
			var preInstructions = strategy.GetPreInstructionInstrumentation(_processor.UnderylingProcessor, componentId, coverageMarkerIndex);

			_processor.PrependInstructions(_instructions.First(), FirstInstructionIndex+totalInstructionsInserted, preInstructions);
			totalInstructionsInserted += preInstructions.Count;
		}

		protected IList<Instruction> _instructions;
		protected MethodBody _body;
		protected InstructionProcessor _processor;

		private bool _isTailGroup;
	}
}
