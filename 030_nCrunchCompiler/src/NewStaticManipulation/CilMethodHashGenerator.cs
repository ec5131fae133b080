/*
 * Computes 64-bit FNV hashes of CIL methods from their return and parameter types, custom
 * attributes, target architecture, parameter defaults, local variable types and instruction
 * stream. HashMethod is the entry point. It checks a per-module cache indexed by the method's
 * table row, folds signature and attribute data into a running FNV64, then walks the body through
 * HashMethodBody and HashInstruction. HashInstruction resolves each token operand against the
 * module's metadata tables. Calls to compiler-generated methods recurse back into HashMethod with
 * a shrinking depth budget, and MemberRef operands can pull in a whole-assembly IL hash from the
 * reference container. Finished results are written back to the cache, so later calls for the same
 * row reuse them.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.CecilReflection;

namespace nCrunch.Compiler.NewStaticManipulation
{
    public class CilMethodHashGenerator
    {
        /// <summary>
        /// May be null; HashInstruction then leaves referenced-assembly IL hashes out of MemberRef
        /// operands.
        /// </summary>
        private readonly StaticReferenceAssemblyHashContainer referenceAssemblyHashContainer;
        /// <summary>
        /// Absolute form of the workspace directory. HashInstruction compares it, ignoring case, as
        /// a prefix of string literals.
        /// </summary>
        private readonly string workspaceBasePath;
        private readonly ProgrammingLanguage language;
        private readonly CilAssembly assembly;
        /// <summary>
        /// Type id checked against newarr operands in F# code. It is only assigned when the
        /// language is F#; otherwise it stays 0 and is never read, because HashInstructionInternals
        /// returns early.
        /// </summary>
        private readonly ulong distributeByCapabilitiesTypeId;
        /// <summary>
        /// When true, each hashing step writes a low-verbosity log line that includes the running
        /// hash value.
        /// </summary>
        private readonly bool writeToLog;

        public CilMethodHashGenerator(CilAssembly assembly, StaticReferenceAssemblyHashContainer referenceAssemblyHashContainer, DirectoryPath workspaceBasePath, ProgrammingLanguage language, bool writeToLog)
        {
            this.assembly = assembly;
            this.language = language;
            this.workspaceBasePath = ((DiskPath)workspaceBasePath).AbsolutePath;
            this.writeToLog = writeToLog;
            this.referenceAssemblyHashContainer = referenceAssemblyHashContainer;

            if (this.language == ProgrammingLanguage.FSharp)
                distributeByCapabilitiesTypeId = CilTypeIdGenerator.GenerateTypeId("nCrunch.Plugins.DistributeByCapabilities", "DistributeByCapabilitiesAttribute"); 
        }

        /// <summary>
        /// Mixes the parent type's impact id into the method's own hash, so identical
        /// compiler-generated bodies in two different types yield different ids.
        /// </summary>
        public ulong GetClassMethodIdForCompilerGeneratedMethod(CilMethodDefinition method, CilTypeDefinition parentType)
        {
            var code = new FNV64(HashMethod(method));
            code.AddToHash(parentType.GetImpactId());
            return code.Value;
        }

        /// <summary>
        /// stackSize bounds recursion through compiler-generated callees. Each nested call passes
        /// one less, and at 0 the method contributes 0 without being hashed or cached.
        /// </summary>
        public ulong HashMethod(CilMethodDefinition method, int stackSize = 10)
        {
            if (stackSize == 0)
                return 0;

            // A cached 0 means not yet computed. The cache is read before the depth is used, so a
            // value computed at a reduced depth is handed to later callers whatever their
            // stackSize.
            var hash = method.Module.MethodDefTable.MethodImpactHashCache[(int)method.TableRowIndex];
            if (hash != 0)
                return hash;

            try
            {
                if (writeToLog)
                    Logger.LogLine(LogVerbosity.Low, "HashMethod: " + method.ToString());

                // The order of additions is fixed: return type, sorted custom attributes,
                // processor architecture, parameter types, parameter default constants, local
                // variable types, and finally the body hash.
                FNV64 hashSoFar = new FNV64(2166136261u);
                var signature = method.Signature;
                hashSoFar.AddToHash(signature.ReturnType.GetImpactId());

                HashMethodSecurity(ref hashSoFar, method);
                // The architecture from the PE header is part of the hash, so the same IL built
                // for a different target hashes differently.
                hashSoFar.AddToHash((ushort) method.Module.PeHeaders.ProcessorArchitecture);

                foreach (var param in signature.Parameters)
                    hashSoFar.AddToHash(param.GetImpactId());

                // Only parameters that carry a default constant contribute here; the others add
                // nothing.
                foreach (var param in method.ParamList)
                {
                    var constantValue = param.ConstantValue;
                    if (constantValue != null)
                        constantValue.Value.Hash(ref hashSoFar);
                }

                if (method.HasBody)
                {
                    if (writeToLog)
                        Logger.LogLine(LogVerbosity.Low, " method body hashed " + " , current code is " + hashSoFar.Value);

                    var body = method.Body;
                    var variableSignature = body.Variables;
                    if (variableSignature.HasValue)
                    {
                        var variables = variableSignature.Value;
                        foreach (var variable in variables)
                            hashSoFar.AddToHash(variable.GetImpactId());
                    }

                    // The body is hashed into a separate FNV64 seeded from the running value, and
                    // only its final value is folded back in.
                    FNV64 localHash = new FNV64(hashSoFar.Value);
                    HashMethodBody(ref localHash, method, body, stackSize);

                    hashSoFar.AddToHash(localHash.Value);
                }

                if (writeToLog)
                    Logger.LogLine(LogVerbosity.Low, " hashed the body hashing complete, current code is " + hashSoFar.Value);

                // The cache is written only on success. If an exception is thrown, the slot stays
                // 0 and the next call computes it again.
                method.Module.MethodDefTable.MethodImpactHashCache[(int)method.TableRowIndex] = hashSoFar.Value;
                return hashSoFar.Value;
            }
            catch (Exception ex)
            {
                // Any failure during hashing, such as a table lookup or operand read, is rethrown
                // as CilHashException. The message carries the method and the inner exception
                // text.
                throw new CilHashException("Couldn't calculate hash for method " + method.ToString() + ": " + ex.ToString());
            }
        }

        /// <summary>
        /// Adds every opcode to the hash, but operands only up to the first instruction that
        /// HashInstructionInternals flags. From then on skipOperands stays true for the rest of the
        /// body, including that instruction's own operand, while opcodes are still hashed.
        /// </summary>
        private void HashMethodBody(ref FNV64 hash, CilMethodDefinition method, CilMethodBody body, int stackSize)
        {
            CilInstruction cilInstruction=null;
            bool skipOperands = false;
            foreach (CilInstruction instruction in body)
            {
                cilInstruction = instruction;
                OpCode opCode = cilInstruction.OpCode;
                hash.AddToHash((uint) opCode.Code);
                if (HashInstructionInternals(cilInstruction))
                    skipOperands = true;
                else if (!skipOperands)
                {
                    this.HashInstruction(method.Module, cilInstruction, opCode, ref hash, stackSize);
                    if (writeToLog)
                        Logger.LogLine(LogVerbosity.Low, " hashed api code: " + cilInstruction.OpCode?.ToString() + ", value is " + hash.Value.ToString());
                }
            }
        }

        /// <summary>
        /// Returns true only when all of these hold: the code is F#, the instruction is newarr, its
        /// operand is a TypeRef, and that reference's type id equals
        /// distributeByCapabilitiesTypeId. A TypeDef or any other token kind returns false.
        /// </summary>
        private bool HashInstructionInternals(CilInstruction cilInstruction)
        {
            if (language != ProgrammingLanguage.FSharp)
                return false;

            if (cilInstruction.OpCode.Code != Code.Newarr)
                return false;

            var token = cilInstruction.GetOperandAsToken();
            if (token.TokenType != CecilCode.TokenType.TypeRef)
                return false;

            return assembly.TypeReferences.GetTypeIdByTableRowIndex(token.TableIndex) == distributeByCapabilitiesTypeId;
        }

        /// <summary>
        /// Hashes all of the method's custom attributes, sorted so their metadata order does not
        /// affect the result. For special-name methods it also hashes any attributes returned by
        /// PropertyCustomAttributes.
        /// </summary>
        private void HashMethodSecurity(ref FNV64 hash, CilMethodDefinition method)
        {
            var attributes = method.CustomAttributes.Sort();
            foreach (var attribute in attributes)
                HashCustomAttribute(ref hash, attribute);

            if (method.IsSpecialName)
            {
                var propertyAttributes = method.PropertyCustomAttributes;
                if (propertyAttributes != null)
                {
                    attributes = propertyAttributes.Value.Sort();
                    foreach (var attribute in attributes)
                        HashCustomAttribute(ref hash, attribute);
                }
            }
        }

        /// <summary>
        /// Adds the attribute type id, then each named argument's type and value, then each
        /// constructor argument's value, in that order.
        /// </summary>
        public void HashCustomAttribute(ref FNV64 hash, CilCustomAttribute customAttribute)
        {
            if (writeToLog)
                Logger.LogLine(LogVerbosity.Low, "HashCustomAttribute: " + customAttribute.ToString());

            hash.AddToHash(customAttribute.GetAttributeTypeImpactId());
            var secAttr = customAttribute.GetValue();
            foreach (var arg in secAttr.NamedArguments)
            {
                hash.AddToHash(arg.ArgumentType.GetImpactId());
                hash.AddToHash(arg.Argument.GetImpactHash());
            }
            foreach (var ctorArg in secAttr.ConstructorArguments)
            {
                hash.AddToHash(ctorArg.GetImpactHash());
            }
        }
        /// <summary>
        /// Adds the base type's impact id when it resolves, then the type's sorted custom
        /// attributes. Members of the type are not included.
        /// </summary>
        public void HashType(ref FNV64 hash, CilTypeDefinition type)
        {
            var baseType = type.ResolveBaseType();
            if (baseType != null)
                hash.AddToHash(baseType.Value.GetImpactId());

            var attributes = type.CustomAttributes.Sort();
            foreach (var attribute in attributes)
                HashCustomAttribute(ref hash, attribute);
        }

        private void HashInstruction(CilModule module, CilInstruction instruction, OpCode opCode, ref FNV64 output, int stackSize)
        {
            // other points at the first operand byte, just past the opcode. Operand width follows
            // the operand type: ShortInlineBrTarget reads 1 byte, InlineVar 2, InlineI 4 and
            // InlineI8 8. Branch targets are therefore hashed as the raw offsets stored in the IL.
            var other = instruction.Address + opCode.SizeInBytes;
            switch (opCode.OperandType)
            {
                case OperandType.InlineNone:
                    break;
                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar:
                case OperandType.ShortInlineArg:
                    output.AddToHash(other.ReadByte());
                    break;
                case OperandType.InlineVar:
                case OperandType.InlineArg:
                    output.AddToHash(other.ReadUInt16());
                    break;
                case OperandType.InlineBrTarget:
                case OperandType.InlineI:
                case OperandType.ShortInlineR:
                    output.AddToHash(other.ReadUInt32());
                    break;
                case OperandType.InlineI8:
                case OperandType.InlineR:
                    output.AddToHash(other.ReadUInt64());
                    break;
                case OperandType.InlineField:
                case OperandType.InlineMethod:
                case OperandType.InlineSig:
                case OperandType.InlineTok:
                case OperandType.InlineType:
                    // Token operands are resolved through the module's tables, and the resolved
                    // item's id or hash is added rather than the token value.
                    var metadataToken = other.ReadMetadataToken();
                    switch (metadataToken.TokenType)
                    {
                        // Standalone signature tokens add nothing beyond the opcode.
                        case CecilCode.TokenType.Signature:
                            return;
                        case CecilCode.TokenType.TypeDef:
                            CilTypeDefinition row1 = module.TypeDefTable.GetRowByIndex(metadataToken.TableIndex);
                            output.AddToHash(row1.GetImpactId());
                            break;
                        case CecilCode.TokenType.TypeRef:
                            var row2 = module.TypeRefTable.GetRowByIndex(metadataToken.TableIndex);
                            // TypeRef rows contribute GetId, whereas TypeDef rows contribute
                            // GetImpactId.
                            output.AddToHash(row2.GetId());
                            break;
                        case CecilCode.TokenType.Field:
                            CilFieldDefinition row3 = module.FieldTable.GetRowByIndex(metadataToken.TableIndex);
                            var fieldName = row3.Name;
                            // Compiler-generated fields add nothing beyond the opcode.
                            if (fieldName.IsCompilerGenerated)
                                return;
                            output.AddToHash(row3.GetImpactHash());
                            break;
                        case CecilCode.TokenType.Method:
                            var methodDefinition = module.MethodDefTable.GetRowByIndex(metadataToken.TableIndex);
                            var methodName = methodDefinition.Name;

                            // A compiler-generated callee contributes its whole content hash,
                            // computed one level shallower, instead of its id.
                            if (methodName.IsCompilerGenerated)
                            {
                                output.AddToHash(HashMethod(methodDefinition, stackSize - 1));
                                break;
                            }

                            // For ldftn, the target's parameter and return types are hashed before
                            // its id.
                            if (opCode == OpCodes.Ldftn)
                                HashMethodSignature(ref output, methodDefinition.Signature);

                            output.AddToHash(methodDefinition.GetImpactId());
                            break;
                        case CecilCode.TokenType.MethodSpec:
                            var row6 = module.MethodSpecTable.GetRowByIndex(metadataToken.TableIndex);
                            output.AddToHash(row6.GetImpactId());
                            break;
                        case CecilCode.TokenType.MemberRef:
                            var row7 = module.MemberRefTable.GetRowByIndex(metadataToken.TableIndex);

                            if (opCode == OpCodes.Ldftn)
                                HashMethodSignature(ref output, row7.Signature);

                            output.AddToHash(row7.GetImpactId());

                            // The referenced assembly's IL hash is mixed in only when three things
                            // hold: the container exists, the member reference yields an assembly
                            // short name, and the container has a hash for that name. If any is
                            // missing, only the id is added.
                            if (referenceAssemblyHashContainer == null)
                                break;

                            var assemblyShortName = row7.GetReferencedAssemblyShortName();
                            if (assemblyShortName == null)
                                break;

                            Hash containerHash = referenceAssemblyHashContainer.GetHashOfAssemblyILContents(assemblyShortName);

                            if (containerHash == null)
                                break;

                            output.AddToHash((object)containerHash);

                            break;
                    }
                    break;
                case OperandType.InlineString:
                    // String literals that look like file paths and start with the workspace base
                    // path are left out, so the workspace location does not enter the hash. Every
                    // other string is hashed.
                    var userString = module.ReadUserString(other.ReadMetadataToken());
                    if (!(userString.CheckIsFilePath() && userString.ToString().StartsWith(workspaceBasePath, StringComparison.OrdinalIgnoreCase)))
                        userString.Hash(ref output);
                    break;
            }
        }

        /// <summary>
        /// Adds parameter types first and the return type last, the reverse of the order HashMethod
        /// uses.
        /// </summary>
        private void HashMethodSignature(ref FNV64 output, CilMethodSignature signature)
        {
            foreach (var param in signature.Parameters)
                output.AddToHash(param.GetImpactId());

            output.AddToHash(signature.ReturnType.GetImpactId());
        }
    }
}
