/*
 * Rewrites the DNX runtime assembly with Mono.Cecil so that its
 * StaticVariableResolver.LoadVariables method also creates a resolver type copied from
 * nCrunch.Compiler.dll. The constructor reads the assembly with a resolver that sees every dll in
 * its directory. AddEnvironmentVariableResolverWithDependencyWalkerInjection then injects the type
 * and edits the IL of the array that LoadVariables builds. SaveAssembly writes the result back
 * over the same file, so the calls must come in that order.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Reflection;
using nCrunch.Reflection.Cecil;

namespace nCrunch.Compiler.DnxIntegration
{
	public class DnxRuntimeAssemblyManipulator
    {
        private AssemblyDefinition _assemblyDefinition;
        private FilePath runtimeAssemblyPath;
        private CustomCecilAssemblyResolver _assemblyResolver;

        public DnxRuntimeAssemblyManipulator(FilePath runtimeAssemblyPath)
        {
            this.runtimeAssemblyPath = runtimeAssemblyPath;
            // The resolver is given every dll beside the runtime assembly so Cecil can resolve
            // references between them.
            _assemblyResolver = new CustomCecilAssemblyResolver(runtimeAssemblyPath.Directory.GetAllFiles("*.dll"));
            _assemblyDefinition = _assemblyResolver.LoadAssembly(runtimeAssemblyPath);
        }

        public void AddEnvironmentVariableResolverWithDependencyWalkerInjection()
        {
            // The source type is read from the nCrunch.Compiler.dll that sits in the directory of
            // the currently running assembly.
            var sourceType = _assemblyResolver.LoadAssembly(AppDomainHelper.GetLocationOnDisk(GetType().Assembly, true).Directory.GetFile("nCrunch.Compiler.dll")).MainModule.GetType("nCrunch.Dnx.Resolvers.CustomEnvironmentVariablesResolver");
            new ILInjector(_assemblyDefinition).InjectType(sourceType);
            // Fetches the copy that now lives in the runtime assembly, so the IL inserted later
            // refers to a type inside that assembly.
            var customEnvironmentVariablesResolver = _assemblyDefinition.MainModule.GetType("nCrunch.Dnx.Resolvers.CustomEnvironmentVariablesResolver");
            sourceType.Interfaces.Add(customEnvironmentVariablesResolver);

            var staticVariableResolver = _assemblyDefinition.MainModule.GetType("Microsoft.Framework.Internal.StaticVariableResolver");
            // First throws if there is no public static parameterless LoadVariables whose return
            // type is named Dictionary`2.
            var loadVariablesMethodDefinition = staticVariableResolver.Methods.First(m => m.Name == "LoadVariables" && m.HasParameters == false && m.ReturnType.Name == "Dictionary`2" && m.IsPublic && m.IsStatic);
            // Iterates over a snapshot because patching inserts instructions into this same
            // collection.
            foreach (var instruction in loadVariablesMethodDefinition.Body.Instructions.ToArray())
            {
                if (instruction.OpCode != OpCodes.Newarr)
                {
                    continue;
                }

                MemberReference typeReference = instruction.Operand as TypeReference;
                if (typeReference == null)
                {
                    continue;
                }

                // Only array creations whose element type has the same name as the injected
                // resolver are patched; names are compared, not type identity.
                if (typeReference.Name != customEnvironmentVariablesResolver.Name)
                {
                    continue;
                }

                PatchLoadVariableMethod(loadVariablesMethodDefinition, customEnvironmentVariablesResolver, instruction);
            }
        }

        /// <summary>
        /// Grows the array by one and stores a new resolver at index 0. The length push before
        /// newarr is incremented, and dup, ldc.i4.0, newobj and stelem.ref are inserted right after
        /// newarr. For example, "ldc.i4.2; newarr" becomes "ldc.i4.3; newarr; dup; ldc.i4.0;
        /// newobj; stelem.ref".
        /// </summary>
        private void PatchLoadVariableMethod(MethodDefinition loadVariablesMethodDefinition, TypeDefinition dependencyWalker, Instruction instruction)
        {
            Instruction current;
            var processor = loadVariablesMethodDefinition.Body.GetILProcessor();
            IncrementNumberPushInstruction(instruction.Previous);

            processor.InsertAfter(instruction, new Instruction(OpCodes.Dup, null));
            processor.InsertAfter(current = instruction.Next, new Instruction(OpCodes.Ldc_I4_0, null));
            var customEnvironmentVariableResolverDefaultConstructor = dependencyWalker.Methods.First(m => m.Name == ".ctor" && m.HasParameters == false);
            processor.InsertAfter(current = current.Next, current = new Instruction(OpCodes.Newobj, customEnvironmentVariableResolverDefaultConstructor));
            processor.InsertAfter(current, current = new Instruction(OpCodes.Stelem_Ref, dependencyWalker));

            // Walks from the inserted stelem.ref up to the next newobj and increments each
            // constant push on the way, moving the following element's index from 0 to 1; the walk
            // ends at the first newobj it meets.
            for(Instruction test = current; test.OpCode != OpCodes.Newobj; test = test.Next)
            {
                IncrementNumberPushInstruction(test);
            }
        }

        /// <summary>
        /// Handles only the short forms ldc.i4.0 to ldc.i4.7, raising each by one; any other
        /// opcode, including ldc.i4.8 and ldc.i4.s, is left unchanged.
        /// </summary>
        private void IncrementNumberPushInstruction(Instruction instruction)
        {
            if (instruction.OpCode == OpCodes.Ldc_I4_0)
            {
                instruction.OpCode = OpCodes.Ldc_I4_1;
            }
            else if (instruction.OpCode == OpCodes.Ldc_I4_1)
            {
                instruction.OpCode = OpCodes.Ldc_I4_2;
            }
            else if (instruction.OpCode == OpCodes.Ldc_I4_2)
            {
                instruction.OpCode = OpCodes.Ldc_I4_3;
            }
            else if (instruction.OpCode == OpCodes.Ldc_I4_3)
            {
                instruction.OpCode = OpCodes.Ldc_I4_4;
            }
            else if (instruction.OpCode == OpCodes.Ldc_I4_4)
            {
                instruction.OpCode = OpCodes.Ldc_I4_5;
            }
            else if (instruction.OpCode == OpCodes.Ldc_I4_5)
            {
                instruction.OpCode = OpCodes.Ldc_I4_6;
            }
            else if (instruction.OpCode == OpCodes.Ldc_I4_6)
            {
                instruction.OpCode = OpCodes.Ldc_I4_7;
            }
            else if (instruction.OpCode == OpCodes.Ldc_I4_7)
            {
                instruction.OpCode = OpCodes.Ldc_I4_8;
            }
        }

        public void SaveAssembly()
        {
            // Overwrites the same file the assembly was read from.
            _assemblyDefinition.Write(runtimeAssemblyPath.AbsolutePath);
        }
    }
}
