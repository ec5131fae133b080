/*
 * Instruments a method for performance analysis by wrapping its whole body in a try/finally.
 * InitiateMethodManipulation adds two locals, a call id and a return point.
 * GetPreInstructionInstrumentation builds, for each source line, a call to MarkTestLineStart that
 * passes the component id, the marker index and the addresses of both locals.
 * ManipulateMethodStructure then prepends an optional stack-space check, initialises the locals,
 * appends a finally that calls ExitMethod, and turns the original ret instructions into leaves to
 * a shared exit. The locals live in fields, so one instance handles one method at a time in that
 * call order.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace nCrunch.Compiler.OldStaticManipulation
{
    public class PerformanceAnalysisInstrumentationStrategy : IInstrumentationStrategy
    {
        private readonly IInstrumentationImportMethodSet instrumentationMethodSet;
        /// <summary>
        /// Set by InitiateMethodManipulation and used by every later call for the same method.
        /// </summary>
        private VariableDefinition callIdMarker;
        private VariableDefinition returnPointMarker;
        /// <summary>
        /// Reset at the start of ManipulateMethodStructure and created lazily, so each method gets
        /// at most one return value temp.
        /// </summary>
        private VariableDefinition returnValueTemp;
        private readonly bool detectStackOverflow;

        public PerformanceAnalysisInstrumentationStrategy(IInstrumentationImportMethodSet instrumentationMethods, bool detectStackOverflow)
        {
            this.instrumentationMethodSet = instrumentationMethods;
            this.detectStackOverflow = detectStackOverflow;
        }

        public void InitiateMethodManipulation(MethodDefinition method)
        {
            instrumentMethodBody(method.Body);
        }

        /// <summary>
        /// Order matters: the stack check and the local initialisation are prepended first, then a
        /// nop is inserted at index 0 so the try region starts before them. The finally is appended
        /// after the last instruction, and only then are the original rets rewritten to leave the
        /// try.
        /// </summary>
        public void ManipulateMethodStructure(MethodDefinition method, InstructionProcessor processor, int componentId)
        {
            returnValueTemp = null;

            if (detectStackOverflow)
                instrumentSOExceptionCheckForMethod(method.Body, processor);

            instrumentGuardTryCatchForMethodBody(method.Body, processor);
            var sharedInstruction = addMethodTryCatchHandlerInstructions(method, processor, componentId);
            conscriptLongerTryCatchBoundaries(method, processor, sharedInstruction);
        }

        private void instrumentSOExceptionCheckForMethod(MethodBody body, InstructionProcessor processor)
        {
            processor.PrependInstructions(body.Instructions[0], 0,
                processor.UnderylingProcessor.Create(OpCodes.Call, instrumentationMethodSet.EnsureStackSpaceExistsMethod));
        }

        /// <summary>
        /// Walks every instruction except the last, which is the ret appended with the handler, and
        /// rewrites each original ret. With a return value, ret becomes stloc into the temp
        /// followed by a new leave, and i skips past that leave. Without a return value, ret
        /// becomes a leave directly. Both target the shared instruction after endfinally.
        /// </summary>
        private void conscriptLongerTryCatchBoundaries(MethodDefinition method, InstructionProcessor processor, Instruction sharedInstruction)
        {
            for (int i = 0; i < method.Body.Instructions.Count-1; i++)
            {
                var instruction = method.Body.Instructions[i];
                if (instruction.OpCode == OpCodes.Ret)
                {
                    if (reportsReturnValue(method))
                    {
                        instruction.OpCode = OpCodes.Stloc;
                        instruction.Operand = createReturnValueTemp(method);
                        var leave = processor.UnderylingProcessor.Create(OpCodes.Leave, sharedInstruction);
                        processor.UnderylingProcessor.InsertAfter(instruction, leave);
                        i++;
                    }
                    else
                    {
                        instruction.OpCode = OpCodes.Leave;
                        instruction.Operand = sharedInstruction;
                    }
                }
            }
        }

        /// <summary>
        /// Appends ldc.i4 componentId, ldloca callId, ldloc returnPoint, call ExitMethod and
        /// endfinally, then either ldloc temp and ret, or ret alone. The first five instructions
        /// form the finally handler, and the try runs from the new leading nop up to that handler.
        /// Returns the instruction right after endfinally, which the rewritten rets use as their
        /// leave target.
        /// </summary>
        private Instruction addMethodTryCatchHandlerInstructions(MethodDefinition method, InstructionProcessor processor, int componentId)
        {
            var tryStart = processor.CreateNopInstruction();
            method.Body.Instructions.Insert(0, tryStart);
            var instructions = new List<Instruction>(7)
                                   {
                                       processor.UnderylingProcessor.Create(OpCodes.Ldc_I4, componentId),
                                       processor.UnderylingProcessor.Create(OpCodes.Ldloca, callIdMarker.Index),
                                       processor.UnderylingProcessor.Create(OpCodes.Ldloc, returnPointMarker.Index),
                                       processor.UnderylingProcessor.Create(OpCodes.Call, instrumentationMethodSet.ExitMethodMethod),
                                       processor.UnderylingProcessor.Create(OpCodes.Endfinally)
                                   };

            var retInstruction = processor.UnderylingProcessor.Create(OpCodes.Ret);
            Instruction handlerEndInstruction;
            if (reportsReturnValue(method))
            {
                var ldloc = processor.UnderylingProcessor.Create(OpCodes.Ldloc, createReturnValueTemp(method).Index);
                instructions.Add(ldloc);
                handlerEndInstruction = ldloc;
            }
            else
            {
                handlerEndInstruction = retInstruction;
            }

            instructions.Add(retInstruction);

            processor.AppendInstructions(method.Body.Instructions[method.Body.Instructions.Count - 1], instructions);

            // A handler whose end is null runs to the end of the method; closing it at the new
            // handler start keeps the appended code out of it.
            closeOpenExceptionHandlers(method, instructions);

            var exceptionHandler = new ExceptionHandler(ExceptionHandlerType.Finally)
            {
                TryStart = tryStart,
                TryEnd = instructions[0],
                HandlerStart = instructions[0],
                HandlerEnd = handlerEndInstruction
            };

            method.Body.ExceptionHandlers.Add(exceptionHandler);

            return handlerEndInstruction;
        }

        private void closeOpenExceptionHandlers(MethodDefinition method, IList<Instruction> instructions)
        {
            foreach (var exceptionHandler in method.Body.ExceptionHandlers)
            {
                if (exceptionHandler.HandlerEnd == null)
                    exceptionHandler.HandlerEnd = instructions[0];
            }
        }

        private bool reportsReturnValue(MethodDefinition method)
        {
            return method.ReturnType.FullName != ManipulationNamingConstants.VoidMethodReturnType;
        }

        private VariableDefinition createReturnValueTemp(MethodDefinition method)
        {
            if (returnValueTemp == null)
            {
                returnValueTemp = new VariableDefinition(ManipulationNamingConstants.ReturnValueVariableName, method.ReturnType);
                method.Body.Variables.Add(returnValueTemp);    
            }
            
            return returnValueTemp;
        }

        private void instrumentMethodBody(MethodBody body)
        {
            callIdMarker = new VariableDefinition(ManipulationNamingConstants.CallId, instrumentationMethodSet.IntType);
            returnPointMarker = new VariableDefinition(ManipulationNamingConstants.ReturnPointId, instrumentationMethodSet.UIntType);
            body.Variables.Add(callIdMarker);
            body.Variables.Add(returnPointMarker);
            // InitLocals makes the runtime zero all locals on entry, including the two added ones.
            body.InitLocals = true;
        }

        /// <summary>
        /// Sets the call id to -1 and the return point to 0 at method entry, before any line marker
        /// can update them.
        /// </summary>
        private void instrumentGuardTryCatchForMethodBody(MethodBody body, InstructionProcessor processor)
        {
            processor.PrependInstructions(body.Instructions[0], 0,
                processor.UnderylingProcessor.Create(OpCodes.Ldc_I4_M1),
                processor.UnderylingProcessor.Create(OpCodes.Stloc, callIdMarker.Index),
                processor.UnderylingProcessor.Create(OpCodes.Ldc_I4_0),
                processor.UnderylingProcessor.Create(OpCodes.Stloc, returnPointMarker.Index)
                );
        }

        /// <summary>
        /// Passes the call id and the return point by address, so MarkTestLineStart can update
        /// both. ExitMethod later receives the call id by address and the return point by value.
        /// </summary>
        public IList<Instruction> GetPreInstructionInstrumentation(ILProcessor ilProcessor, int componentId,  int coverageMarkerIndex)
        {
            var instructions = new List<Instruction>();
            instructions.Add(ilProcessor.Create(OpCodes.Ldc_I4, componentId));
            instructions.Add(ilProcessor.Create(OpCodes.Ldc_I4, coverageMarkerIndex));
            instructions.Add(ilProcessor.Create(OpCodes.Ldloca, callIdMarker.Index));
            instructions.Add(ilProcessor.Create(OpCodes.Ldloca, returnPointMarker.Index));
            instructions.Add(ilProcessor.Create(OpCodes.Call, instrumentationMethodSet.MarkTestLineStartMethod));
            return instructions;
        }
    }
}
