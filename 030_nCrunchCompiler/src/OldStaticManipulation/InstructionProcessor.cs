/*
 * Inserts instructions into a Cecil method body before or after an existing instruction while
 * keeping control flow pointing at the right place. MapInstructionReferences must run first: it
 * fills each instruction's InstructionsPointingToThisInstruction list, which PrependInstructions
 * later uses to move branch and switch targets from the old instruction to the first inserted one.
 * When a default document is given, inserted instructions lacking a sequence point get one on that
 * document with ManipulationConsts.DebuggerIgnore as start line.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.Containers;
using Mono.Cecil.Cil;

namespace nCrunch.Compiler.OldStaticManipulation
{
    public class InstructionProcessor
    {
        private readonly ILProcessor ilProcessor;
        private readonly Document defaultDocument;
        private readonly MethodBody methodBody;

        public InstructionProcessor(MethodBody methodBody, Document defaultDocument)
        {
            this.methodBody = methodBody;
            this.defaultDocument = defaultDocument;
            ilProcessor = methodBody.GetILProcessor();
        }

        /// <summary>
        /// Builds back references from targets to the instructions that jump to them: a switch adds
        /// itself to each of its targets' lists, other instructions only when their operand is a
        /// single Instruction, and everything else is skipped.
        /// </summary>
        public void MapInstructionReferences()
        {
            Instruction[] switchTargets;

            for (int i = 0; i < methodBody.Instructions.Count; i++)
            {
                var instruction = methodBody.Instructions[i];

                if (instruction.OpCode == OpCodes.Switch)
                {
                    var multiTargetInstruction = instruction.Operand as Instruction[];

                    if (multiTargetInstruction != null)
                        switchTargets = multiTargetInstruction;
                    else
                        continue;
                                
                    for (int targetIndex = 0; targetIndex < switchTargets.Length; targetIndex++)
                        switchTargets[targetIndex].InstructionsPointingToThisInstruction.Add(instruction);
                }
                else
                {
                    var target = instruction.Operand as Instruction;

                    if (target != null)
                        target.InstructionsPointingToThisInstruction.Add(instruction);
                }
            }
        }

        /// <summary>
        /// targetInstructionIndex must be the current index of targetInstruction, since the new
        /// instructions are inserted there and push the target down.
        /// </summary>
        public void PrependInstructions(Instruction targetInstruction, int targetInstructionIndex, IList<Instruction> preTargetInstructions)
        {
            AssignSequencePointToInstructionsWhereNoneIsAssigned(defaultDocument, preTargetInstructions);
            
            // Inserting in reverse at one index keeps list order: for [a, b] at index 5, b goes to
            // 5, then a goes to 5, giving a, b, target.
            foreach (var instruction in preTargetInstructions.Reverse())
            {
                methodBody.Instructions.Insert(targetInstructionIndex, instruction);
            }

            // With an empty list the entry point is the target itself, so the swaps below change
            // nothing.
            var entryPoint = preTargetInstructions.FirstOrDefault() ?? targetInstruction;

            // Redirecting handler boundaries and jumps makes the prepended code run on every path
            // into the target; a try or handler region that ended at the target now ends before
            // the inserted code.
            SwapReferencesToTargetFromBodyToNewInstruction(methodBody, targetInstruction, entryPoint);
            SwapReferencesToTargetInIntermediateInstructions(targetInstruction, entryPoint);
        }

        public ILProcessor UnderylingProcessor
        {
            get { return ilProcessor; }
        }

        public Instruction CreateNopInstruction()
        {
            var instruction = ilProcessor.Create(OpCodes.Nop);

            if (defaultDocument != null)
            {
                instruction.SequencePoint = new SequencePoint(defaultDocument);
                instruction.SequencePoint.StartLine = ManipulationConsts.DebuggerIgnore;
            }

            return instruction;
        }

        /// <summary>
        /// Each instruction goes after the previous one, keeping list order; unlike
        /// PrependInstructions, no references are redirected, so jumps to the target still land on
        /// it.
        /// </summary>
        public void AppendInstructions(Instruction targetInstruction, IList<Instruction> postTargetInstructions)
        {
            AssignSequencePointToInstructionsWhereNoneIsAssigned(defaultDocument, postTargetInstructions);

            var instructionBeforeInsertionPoint = targetInstruction;

            foreach (var instructionToAdd in postTargetInstructions)
            {
                ilProcessor.InsertAfter(instructionBeforeInsertionPoint, instructionToAdd);
                instructionBeforeInsertionPoint = instructionToAdd;
            }
        }

        /// <summary>
        /// One SequencePoint object is shared by all instructions lacking one; instructions that
        /// already have a point keep it, and a null document leaves every instruction untouched.
        /// </summary>
        private void AssignSequencePointToInstructionsWhereNoneIsAssigned(Document document, IList<Instruction> preTargetInstructions)
        {
            if (document == null)
                return;

            var defaultSequencePoint = new SequencePoint(document);
            defaultSequencePoint.StartLine = ManipulationConsts.DebuggerIgnore;

            preTargetInstructions.Do(i =>
            {
                if (i.SequencePoint == null)
                    i.SequencePoint = defaultSequencePoint;
            });
        }

        private static void SwapReferencesToTargetFromBodyToNewInstruction(MethodBody methodBody, Instruction instruction, Instruction newInstruction)
        {
            // All six boundaries are checked separately, since one instruction can both end a try
            // region and start its handler.
            foreach (var handler in methodBody.ExceptionHandlers)
            {
                if (handler.FilterStart == instruction)
                    handler.FilterStart = newInstruction;

                if (handler.FilterEnd == instruction)
                    handler.FilterEnd = newInstruction;

                if (handler.HandlerStart == instruction)
                    handler.HandlerStart = newInstruction;

                if (handler.HandlerEnd == instruction)
                    handler.HandlerEnd = newInstruction;

                if (handler.TryStart == instruction)
                    handler.TryStart = newInstruction;

                if (handler.TryEnd == instruction)
                    handler.TryEnd = newInstruction;
            }
        }

        private static void SwapReferencesToTargetInIntermediateInstructions(Instruction instruction, Instruction newInstruction)
        {
            // Only instructions recorded in the back-reference list are visited; branches missing
            // from it keep pointing at the old target.
            foreach (var instructionPointingToTargetInstruction in instruction.InstructionsPointingToThisInstruction)
            {
                // A switch may list the same target several times, so every matching slot is
                // replaced.
                if (instructionPointingToTargetInstruction.OpCode == OpCodes.Switch)
                {
                    Instruction[] switchTargets = instructionPointingToTargetInstruction.Operand as Instruction[];

                    if (switchTargets != null)
                    {
                        for (int targetIndex = 0; targetIndex < switchTargets.Length; targetIndex++)
                        {
                            if (switchTargets[targetIndex] == instruction)
                                switchTargets[targetIndex] = newInstruction;
                        }
                    }
                }
                else
                {
                    if (instructionPointingToTargetInstruction.Operand == instruction)
                        instructionPointingToTargetInstruction.Operand = newInstruction;
                }
            }
        }
    }
}
