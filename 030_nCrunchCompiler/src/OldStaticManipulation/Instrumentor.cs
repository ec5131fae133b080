/*
 * Walks the types of an assembly's main module, including nested types, and rewrites the IL of
 * each eligible method. The rewritten code reports which source lines ran and, when class coverage
 * is on, which classes were constructed. For each method it checks eligibility, picks one of two
 * strategies, and splits the instructions into InstrumentationBlock objects. Each block then
 * inserts its line marker through the strategy, and afterwards the strategy restructures the whole
 * method. Results build up in one InstrumentationOutput sized to the component's line count, which
 * holds a flag and a method id per marker index plus the constructed classes. Callers invoke
 * InstrumentTypes and then read InstrumentationOutput, which is never reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using nCrunch.Common;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;

namespace nCrunch.Compiler.OldStaticManipulation
{
    public class Instrumentor
    {
        private readonly AssemblyDefinition assembly;
        private readonly IInstrumentationStrategy primaryStrategy;
        private readonly IInstrumentationStrategy secondaryStrategy;
        /// <summary>
        /// Keyed by document URL string rather than FilePath, so a block's sequence point document
        /// URL can be looked up directly.
        /// </summary>
        private readonly IDictionary<string, MemberId> codeFileIdsByFilePath;
        private readonly bool proxyProcessIsActive;
        private readonly ComponentSourceLineMap sourceLineMap;
        private readonly int componentId;
        /// <summary>
        /// One instance serves every method; it is consulted once per instruction before any line
        /// marker is inserted.
        /// </summary>
        private readonly ShortReferenceOpCodeMap referenceTransform = new ShortReferenceOpCodeMap();
        private readonly IInstrumentationFilter[] instrumentationFilters;
        private readonly IDictionary<MemberId, ParsedInstrumentationDirectives> instrumentationDirectivesByCodeFileId;
        private readonly ReflectedAssembly reflectedAssembly;
        /// <summary>
        /// When set, constructors get a class-construction marker and are processed even when they
        /// have no sequence points.
        /// </summary>
        private readonly bool instrumentForClassCoverage;
        private readonly InstrumentationOutput instrumentationOutput;
        private readonly IInstrumentationImportMethodSet instrumentationMethods;

        public Instrumentor(AssemblyDefinition assembly, ReflectedAssembly reflectedAssembly, IDictionary<FilePath, MemberId> codeFileIdsByFilePath, IDictionary<MemberId, ParsedInstrumentationDirectives> instrumentationDirectivesByCodeFileId, bool proxyProcessIsActive, ComponentSourceLineMap sourceLineMap, int componentId, IInstrumentationStrategy primaryInstrumentationStrategy, IInstrumentationStrategy secondaryInstrumentationStrategy, IInstrumentationFilter[] instrumentationFilters, bool instrumentForClassCoverage, IInstrumentationImportMethodSet instrumentationMethods)
        {
            this.instrumentationMethods = instrumentationMethods;
            this.instrumentForClassCoverage = instrumentForClassCoverage;
            this.reflectedAssembly = reflectedAssembly;
            this.instrumentationDirectivesByCodeFileId = instrumentationDirectivesByCodeFileId;
            this.instrumentationFilters = instrumentationFilters;
            this.componentId = componentId;
            this.sourceLineMap = sourceLineMap;
            this.proxyProcessIsActive = proxyProcessIsActive;

            // ToDictionary throws if two FilePath keys share the same Url, since the URLs become
            // the keys.
            this.codeFileIdsByFilePath = codeFileIdsByFilePath.ToDictionary(kvp => kvp.Key.Url, kvp => kvp.Value);
            this.assembly = assembly;
            this.primaryStrategy = primaryInstrumentationStrategy;
            this.secondaryStrategy = secondaryInstrumentationStrategy;
            // One slot per line in the source map; InstrumentBlock checks marker indices against
            // this length before writing.
            instrumentationOutput = new InstrumentationOutput(sourceLineMap.CountOfAllLines);
        }

        public void InstrumentTypes()
        {
            InstrumentTypes(assembly.MainModule.Types);
        }

        public InstrumentationOutput InstrumentationOutput
        {
            get { return instrumentationOutput; }
        }

        /// <summary>
        /// Depth-first: nested types are instrumented before the methods of their enclosing type,
        /// and a type rejected by shouldSpecialProcessBeginType has its nested types skipped as
        /// well.
        /// </summary>
        private void InstrumentTypes(IEnumerable<TypeDefinition> types)
        {
            TypeDefinition currentType = null;

            foreach (TypeDefinition type in types)
            {
                currentType = type;

                if (!shouldSpecialProcessBeginType(currentType))
                    continue;

                if (currentType.HasNestedTypes)
                    InstrumentTypes(currentType.NestedTypes);

                Instrument(currentType.Methods);
            }
        }

        /// <summary>
        /// Returns false for the compiler-generated &lt;PrivateImplementationDetails&gt; type and
        /// for types that already carry the ObjectInitManipulated attribute; every other type is
        /// processed.
        /// </summary>
        private static bool shouldSpecialProcessBeginType(TypeDefinition type)
        {
            if (type.Name == "<PrivateImplementationDetails>")
                return false;

            if (type.CustomAttributes.Any(c => c.AttributeType.Name == ManipulationNamingConstants.ObjectInitManipulatedAttribute))
            {
                foreach (var methodDef in type.Methods)
                {
                    var i = methodDef.Body;
                }

                return false;
            }

            return true;
        }

        private void Instrument(Collection<MethodDefinition> methods)
        {
            MethodDefinition currentMethod = null;

            foreach (MethodDefinition method in methods)
            {
                currentMethod = method;

                // Methods without a body have no IL to rewrite.
                if (currentMethod.Body == null)
                    continue;

                Instrument(currentMethod);
            }
        }

        private void Instrument(MethodDefinition method)
        {
            if (!shouldInstrumentMethodAtAll(method))
                return;

            var instructions = method.Body.Instructions;

            // The first instruction with a sequence point supplies the source document; a method
            // without any such instruction has no line to report.
            var firstSourceLineInstruction = instructions.FirstOrDefault(i => i.SequencePoint != null);
            if (firstSourceLineInstruction == null)
            {
                if (!method.IsConstructor || !instrumentForClassCoverage)
                    return;
            }
            // Generic-type constructors in assemblies targeting the .NET 2.0 runtime, and any
            // method containing a tail. prefix, get the secondary strategy; all other methods use
            // the primary one.
            IInstrumentationStrategy instrumentationStrategy = isGenericTypeConstructorOnNet2Runtime(method) || methodUsesTailCalls(method) ? secondaryStrategy : primaryStrategy;

            // The document is null only in the case above where a constructor has no sequence
            // point.
            var instructionProcessor = new InstructionProcessor(method.Body, firstSourceLineInstruction?.SequencePoint.Document);
            instructionProcessor.MapInstructionReferences();

            if(method.IsConstructor && instrumentForClassCoverage)
            {
                InstrumentMethodForConstructionMarking(method, instructionProcessor);

                // Constructors with no source lines get only the class marker and no line markers.
                if(firstSourceLineInstruction == null)
                    return;
            }

            // An empty block list leaves the body unchanged, apart from any construction marker
            // already added.
            var blocks = findBlocksForMethod(method, instructionProcessor);
            if (blocks.Any())
            {
                // Opcode rewriting happens before the strategy adds its locals and before any line
                // marker is inserted.
                insertShortReferencesRequiredForInstrumentation(method);

                // The strategy sees calls in this order: initiate, then every block, then the
                // structural rewrite.
                instrumentationStrategy.InitiateMethodManipulation(method);

                // nextIndex starts at zero and is passed by reference through every block of this
                // method, so each block receives the value left by the previous one.
                var nextIndex = 0;
                foreach (var block in blocks)
                {
                    InstrumentBlock(instrumentationStrategy, block, ref nextIndex);
                }
                instrumentationStrategy.ManipulateMethodStructure(method, instructionProcessor, componentId);
            }
        }

        /// <summary>
        /// Prepends ldc.i4 componentId, ldc.i4 listIndex and a call to
        /// MarkClassInstanceConstructed, where listIndex is the class's position in the output. A
        /// declaring type without an Id first gets one from an FNV-64 hash of its conventional full
        /// name, and later constructors of that type reuse it.
        /// </summary>
        private void InstrumentMethodForConstructionMarking(MethodDefinition method, InstructionProcessor instructionProcessor)
        {
            var il = instructionProcessor.UnderylingProcessor;

            if (method.DeclaringType.Id == null)
                method.DeclaringType.Id = nCrunch.Common.FNV64.CreateHash(method.DeclaringType.ConventionalFullName);

            var codeClassListIndex = instrumentationOutput.AddClassReturningListIndex(method.DeclaringType.Id.Value);
            var instructions = new[] {
                il.Create(OpCodes.Ldc_I4, componentId),
                il.Create(OpCodes.Ldc_I4, codeClassListIndex),
                il.Create(OpCodes.Call, instrumentationMethods.MarkClassInstanceConstructedMethod)
            };

            instructionProcessor.PrependInstructions(method.Body.Instructions[0], 0, instructions);
        }

        /// <summary>
        /// True only for a constructor with a body, in an assembly targeting the .NET 2.0 runtime,
        /// on a type whose full name contains a backtick. That marks generic types and also types
        /// nested inside them.
        /// </summary>
        private bool isGenericTypeConstructorOnNet2Runtime(MethodDefinition method)
        {
            if (assembly.MainModule.Runtime != TargetRuntime.Net_2_0)
                return false;

            if (!method.IsConstructor)
                return false;

            if (!method.DeclaringType.FullName.Contains('`'))
                return false;

            return method.HasBody;
        }

        /// <summary>
        /// Scans the instructions for the tail. prefix and stops at the first one found.
        /// </summary>
        private bool methodUsesTailCalls(MethodDefinition method)
        {
            var instructions = method.Body.Instructions;
            for (var i = 0; i < instructions.Count; i++)
            {
                var instruction = instructions[i];
                if (instruction.OpCode == OpCodes.Tail)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rejects methods with no instructions, methods matched by any filter, and methods marked
        /// NCrunchInstrumentationExclude. Accessors are also rejected when their property carries
        /// that attribute. When the proxy process is active, it also rejects methods whose names
        /// start with the external dispatch prefix and methods containing a call to the method
        /// named by MarkTestLineStart.
        /// </summary>
        private bool shouldInstrumentMethodAtAll(MethodDefinition method)
        {
            if (proxyProcessIsActive)
            {
                if (method.Name.StartsWith(ManipulationNamingConstants.ExternalMethodDispatch))
                    return false;

                if (method.Body.Instructions.Count == 0)
                    return false;

                if (proxyProcessIsActive && shouldUseMethodInvocationToProcessMethod(method))
                    return false;
            }
            else
            {
                if (method.Body.Instructions.Count == 0)
                    return false;
            }

            if (instrumentationFilters.Any(f => f.ShouldFilterMethod(method, reflectedAssembly)))
                return false;

            if (shouldFilterMemberByCustomAttribute(method.CustomAttributes))
                return false;

            if (method.IsGetter || method.IsSetter)
            {
                if (shouldFilterMemberByCustomAttribute(method.Property.CustomAttributes))
                    return false;
            }

            return true;
        }

        private bool shouldFilterMemberByCustomAttribute(Collection<CustomAttribute> customAttributes)
        {
            return customAttributes.Any(attribute => attribute.AttributeType.Name == "NCrunchInstrumentationExclude");
        }

        /// <summary>
        /// Only plain call opcodes are checked, not callvirt; the operand must be a member
        /// reference whose full name equals the MarkTestLineStart constant.
        /// </summary>
        private bool shouldUseMethodInvocationToProcessMethod(MethodDefinition method)
        {
            foreach (var instruction in method.Body.Instructions)
            {
                OpCode opCode = instruction.OpCode;

                if (opCode != OpCodes.Call)
                    continue;

                var operand = instruction.Operand as MemberReference;
                if (operand != null && operand.FullName == ManipulationNamingConstants.MarkTestLineStart)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Feeds instructions in order to the current block; when a block refuses one, that block
        /// is closed and the refused instruction starts the next. With five instructions where
        /// index 3 is refused, the result is blocks [0..2] and [3..4]. Every closed block is kept,
        /// but the trailing block is kept only if it carries line instrumentation information.
        /// </summary>
        private List<InstrumentationBlock> findBlocksForMethod(MethodDefinition method, InstructionProcessor processor)
        {
            var blocks = new List<InstrumentationBlock>();

            var currentBlock = new InstrumentationBlock(method, processor);

            for (var i = 0; i < method.Body.Instructions.Count; i++)
            {
                var instruction = method.Body.Instructions[i];
                if (!currentBlock.TryAddInstruction(instruction, i))
                {
                    blocks.Add(currentBlock);
                    
                    currentBlock = new InstrumentationBlock(method, processor);
                    currentBlock.TryAddInstruction(instruction, i);
                }
            }

            if (currentBlock.ContainsLineInstrumentationInformation())
                blocks.Add(currentBlock);

            return blocks;
        }

        /// <summary>
        /// Replaces in place the opcode of each instruction for which referenceTransform returns a
        /// different opcode; operands are left as they are.
        /// </summary>
        private void insertShortReferencesRequiredForInstrumentation(MethodDefinition method)
        {
            for (int instructionIndex = 0; instructionIndex < method.Body.Instructions.Count; instructionIndex++)
            {
                var instruction = method.Body.Instructions[instructionIndex];
                OpCode convertedReferenceInstruction = referenceTransform.GetConvertedReferenceInstruction(method.Body.GetILProcessor(), instruction);

                if (convertedReferenceInstruction != instruction.OpCode)
                    method.Body.Instructions[instructionIndex].OpCode = convertedReferenceInstruction;
            }
        }

        /// <summary>
        /// Skips the block when it is not flagged for source line manipulation, when its document
        /// URL has no code file id, or when its line has no marker index. It also skips lines where
        /// directives disallow instrumentation and marker indices outside the output array.
        /// Otherwise the block inserts its marker, and the line is recorded as instrumented
        /// together with the block's parent method id.
        /// </summary>
        private void InstrumentBlock(IInstrumentationStrategy instrumentation, InstrumentationBlock block, ref int nextIndex)
        {
            if (!block.ShouldManipulateSourceLine)
                return;

            MemberId fileId;

            if (!codeFileIdsByFilePath.TryGetValue(block.FirstInstruction.SequencePoint.Document.Url, out fileId))
                return;

            var markerIndex = sourceLineMap.GetMarkerIndexForSourceLine(fileId, block.FirstInstruction.SequencePoint.StartLine);

            if(markerIndex < 0)
                return;

            var directives = instrumentationDirectivesByCodeFileId.TryGet(fileId);
            if (directives != null)
            {
                if (directives.IsInstrumentationDisallowed(block.FirstInstruction.SequencePoint.StartLine - 1))
                    return;
            }

            if (markerIndex < 0 || markerIndex >= instrumentationOutput.SourceLines.Length)
                return;

            // The output arrays are updated only after the block has been manipulated.
            block.ManipulateSourceLine(instrumentation, componentId, markerIndex, ref nextIndex);
            instrumentationOutput.SourceLines[markerIndex] = true;
            instrumentationOutput.ClassMethodIds[markerIndex] = block.ParentMethodNameId;
        }
    }
}
