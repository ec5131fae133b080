/*
 * Computes 64-bit FNV impact hashes for CIL methods from their signature, attributes and IL.
 * HashMethod folds in the return type, the sorted custom attributes, the processor architecture,
 * parameter types and constant defaults, local variable types, and then every instruction's opcode
 * and operand. It caches each result in the module's method table. Operands that reference
 * compiler-generated methods are hashed by recursing into those methods with a shrinking depth
 * budget, and member references can also pull in a referenced assembly's IL hash from the
 * container. HashCustomAttribute and HashType are public helpers that use the same attribute
 * hashing.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
using System;

namespace nCrunch.Compiler.StaticManipulation
{
    /// <summary>
    /// The only state held here is constructor settings; the per-method cache lives on each
    /// module's method table, so every user of that module object shares it.
    /// </summary>
    public class CilMethodHashGenerator
    {
        /// <summary>
        /// May be null, in which case member references add no referenced-assembly hash.
        /// </summary>
        private readonly StaticReferenceAssemblyHashContainer _referenceAssemblyHashContainer;
        /// <summary>
        /// Absolute workspace path; string literals that are file paths under it are left out of
        /// instruction hashes.
        /// </summary>
        private readonly string _workspaceBasePath;
        private readonly ProgrammingLanguage _language;
        private readonly CilAssembly _assembly;
        /// <summary>
        /// Type id of the F# quotation expression type; it is set only for F# and otherwise stays
        /// 0, where it is never read.
        /// </summary>
        private readonly ulong _fsharpExprTypeId;
        private bool _writeToLog;

        public CilMethodHashGenerator(CilAssembly assembly, StaticReferenceAssemblyHashContainer referenceAssemblyHashContainer, DirectoryPath workspaceBasePath, ProgrammingLanguage language, bool writeToLog)
        {
            _assembly = assembly;
            _language = language;
            _workspaceBasePath = workspaceBasePath.AbsolutePath;
            _writeToLog = writeToLog;
            _referenceAssemblyHashContainer = referenceAssemblyHashContainer;

            if (_language == ProgrammingLanguage.FSharp)
            {
                _fsharpExprTypeId = CilTypeIdGenerator.GenerateTypeId("Microsoft.FSharp.Quotations", "FSharpExpr");
            }
        }

        /// <summary>
        /// Starts from the method's own hash and folds in the given parent type's impact id, so
        /// identical compiler-generated bodies under different types give different ids.
        /// </summary>
        public ulong GetClassMethodIdForCompilerGeneratedMethod(CilMethodDefinition method, CilTypeDefinition parentType, HashGenerationContext context)
        {
            var hash = new FNV64(HashMethod(method, context));

            hash.AddToHash(parentType.GetImpactId());

            return hash.Value;
        }

        /// <summary>
        /// stackSize bounds recursion into compiler-generated methods: each nested call lowers it
        /// by one, and a call at 0 returns 0 without caching. With the default of 10, nine levels
        /// of nesting below the first method are hashed and the tenth level contributes 0.
        /// </summary>
        public ulong HashMethod(CilMethodDefinition method, HashGenerationContext context, int stackSize = 10)
        {
            try
            {
                if (stackSize == 0)
                {
                    return 0ul;
                }

                // A cache slot of 0 means the hash is not yet computed, so a hash that happens to
                // come out as 0 is computed again on every call; a cached value is returned before
                // any logging.
                ulong cachedHash = method.Module.MethodDefTable.MethodImpactHashCache[(int) method.TableRowIndex];
                if (cachedHash != 0ul)
                {
                    return cachedHash;
                }

                if (_writeToLog)
                {
                    Logger.LogLine(LogVerbosity.TestLocationTracking, "Generating hash for method: " + method);
                }

                var hash = new FNV64(2166136261ul);
                var signature = method.Signature;

                // The order of the parts is fixed: return type, attributes, architecture,
                // parameter types, then defaults; reordering them would change every hash.
                CilTypeSignature returnType = signature.ReturnType;
                hash.AddToHash(returnType.GetImpactId());

                hashCustomAttributes(ref hash, method, context);
                // Processor architecture is included so the same method built for another
                // architecture hashes differently.
                hash.AddToHash(method.Module.PeHeaders.ProcessorArchitecture);

                foreach (CilTypeSignature parameterType in signature.Parameters)
                {
                    hash.AddToHash(parameterType.GetImpactId());
                }

                // Only parameters with a constant default contribute here.
                foreach (CilParam parameter in method.ParamList)
                {
                    CilConstantValue? constantValue = parameter.ConstantValue;
                    if (constantValue.HasValue)
                    {
                        constantValue.Value.Hash(ref hash);
                    }
                }

                // Methods without a body, such as abstract or extern ones, are hashed from their
                // signature and attributes only.
                if (method.HasBody)
                {
                    if (_writeToLog)
                    {
                        Logger.LogLine(LogVerbosity.TestLocationTracking, "Base hash: " + hash.Value);
                    }

                    CilMethodBody body = method.Body;
                    CilMethodVariablesSignature? variablesSignature = body.Variables;
                    if (variablesSignature != null)
                    {
                        foreach (var variableSignature in variablesSignature.Value)
                        {
                            hash.AddToHash(variableSignature.GetImpactId());
                        }
                    }

                    // Instructions are hashed in a separate accumulator seeded from the running
                    // value, and its final value is then folded back into the main hash.
                    var instructionHash = new FNV64(hash.Value);

                    hashMethodInstructions(ref instructionHash, method, body, stackSize, context);

                    hash.AddToHash(instructionHash.Value);
                }

                if (_writeToLog)
                {
                    Logger.LogLine(LogVerbosity.TestLocationTracking, "Final hash: " + hash.Value);
                }

                // Stored under the method's row index, so later calls, including recursive ones
                // from other methods, reuse it.
                method.Module.MethodDefTable.MethodImpactHashCache[(int) method.TableRowIndex] = hash.Value;
                return hash.Value;
            }
            catch (Exception exception)
            {
                var message = "Unable to hash method '" + method + "' due to exception: " + exception;
                throw new CilHashException(message);
            }
        }

        /// <summary>
        /// Every opcode is hashed, but operands are hashed only until an F# quotation array starts.
        /// The flag never clears, so from that point the rest of the body contributes opcodes
        /// alone, and the starting instruction's own operand is skipped too.
        /// </summary>
        private void hashMethodInstructions(ref FNV64 hash, CilMethodDefinition method, CilMethodBody body, int stackSize, HashGenerationContext context)
        {
            bool isInFSharpExpression = false;

            foreach (CilInstruction instruction in body)
            {
                OpCode opCode = instruction.OpCode;
                hash.AddToHash((uint) opCode.Code);

                if (isStartOfFSharpExpression(instruction))
                {
                    isInFSharpExpression = true;
                }
                else if (!isInFSharpExpression)
                {
                    hashInstructionOperand(method.Module, instruction, opCode, ref hash, stackSize, context);

                    if (_writeToLog)
                    {
                        Logger.LogLine(LogVerbosity.TestLocationTracking, "Instruction " + instruction.OpCode + " hash: " + hash.Value);
                    }
                }

                //The F# expression check detects the FSharp Test and Test Case implementations, which are both based on quoted expression IL
            }
        }

        /// <summary>
        /// Matches a newarr whose element token is a TypeRef resolving to the F# quotation
        /// expression type; it is always false for other languages, opcodes or token kinds.
        /// </summary>
        private bool isStartOfFSharpExpression(CilInstruction instruction)
        {
            if (_language != ProgrammingLanguage.FSharp)
                return false;

            if (instruction.OpCode.Code != Code.Newarr)
                return false;

            CilMetadataToken token = instruction.GetOperandAsToken();
            if (token.TokenType != TokenType.TypeRef)
                return false;

            return _assembly.TypeReferences.GetTypeIdByTableRowIndex(token.TableIndex) == _fsharpExprTypeId;
        }

        private void hashCustomAttributes(ref FNV64 hash, CilMethodDefinition method, HashGenerationContext context)
        {
            // Attributes are sorted first so their order in metadata does not affect the hash.
            foreach (CilCustomAttribute customAttribute in method.CustomAttributes.Sort())
            {
                HashCustomAttribute(ref hash, customAttribute, context);
            }

            // Special-name methods, such as property accessors, also take the attributes of their
            // property when it has any.
            if (method.IsSpecialName)
            {
                CilCustomAttributeEnumerable? propertyCustomAttributes = method.PropertyCustomAttributes;
                if (propertyCustomAttributes != null)
                {
                    foreach (CilCustomAttribute customAttribute in propertyCustomAttributes.Value.Sort())
                    {
                        HashCustomAttribute(ref hash, customAttribute, context);
                    }
                }
            }
        }

        /// <summary>
        /// Shared by method and type hashing. Argument values go through GetImpactHash with the
        /// context, and named arguments also add their type's impact id.
        /// </summary>
        public void HashCustomAttribute(ref FNV64 hash, CilCustomAttribute customAttribute, HashGenerationContext context)
        {
            if (_writeToLog)
            {
                Logger.LogLine(LogVerbosity.TestLocationTracking, "Hashing attribute: " + customAttribute);
            }

            hash.AddToHash(customAttribute.GetAttributeTypeImpactId());
            CilCustomAttributeValue value = customAttribute.GetValue();

            foreach (CilAttributeNamedArgument namedArgument in value.NamedArguments)
            {
                hash.AddToHash(namedArgument.ArgumentType.GetImpactId());
                hash.AddToHash(namedArgument.Argument.GetImpactHash(context));
            }

            foreach (CilAttributeArgument constructorArgument in value.ConstructorArguments)
            {
                hash.AddToHash(constructorArgument.GetImpactHash(context));
            }
        }

        /// <summary>
        /// Covers only the resolved base type and the type's own sorted attributes, so members and
        /// interfaces add nothing here; a base type that does not resolve is skipped.
        /// </summary>
        public void HashType(ref FNV64 hash, CilTypeDefinition type, HashGenerationContext context)
        {
            CilTypeDefinition? baseType = type.ResolveBaseType();

            if (baseType != null)
            {
                hash.AddToHash(baseType.Value.GetImpactId());
            }

            foreach (CilCustomAttribute customAttribute in type.CustomAttributes.Sort())
            {
                HashCustomAttribute(ref hash, customAttribute, context);
            }
        }

        private void hashInstructionOperand(CilModule methodModule, CilInstruction instruction, OpCode opCode, ref FNV64 hash, int stackSize, HashGenerationContext context)
        {
            // The operand starts right after the opcode bytes: for example, a one-byte opcode at
            // offset 10 has its operand at offset 11.
            CilAddress address = instruction.Address + opCode.SizeInBytes;

            // Operand kinds without a case here add nothing beyond the opcode already hashed.
            switch (opCode.OperandType)
            {
                // Branch targets are hashed as their raw encoded offsets, not as the instructions
                // they reach.
                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar:
                case OperandType.ShortInlineArg:
                    hash.AddToHash(address.ReadByte());
                    break;

                case OperandType.InlineVar:
                case OperandType.InlineArg:
                    hash.AddToHash(address.ReadUInt16());
                    break;

                case OperandType.InlineBrTarget:
                case OperandType.InlineI:
                // Single-precision constants are hashed by their raw four bytes, like 32-bit
                // integers.
                case OperandType.ShortInlineR:
                    hash.AddToHash(address.ReadUInt32());
                    break;

                case OperandType.InlineI8:
                case OperandType.InlineR:
                    hash.AddToHash(address.ReadUInt64());
                    break;

                case OperandType.InlineField:
                case OperandType.InlineMethod:
                case OperandType.InlineSig:
                case OperandType.InlineTok:
                case OperandType.InlineType:
                    // Tokens are resolved against the tables of the method's own module.
                    CilMetadataToken metadataToken = address.ReadMetadataToken();

                    switch (metadataToken.TokenType)
                    {
                        case TokenType.Signature:
                            // Standalone signature tokens add nothing.
                            break;

                        case TokenType.TypeDef:
                            hash.AddToHash(methodModule.TypeDefTable.GetRowByIndex(metadataToken.TableIndex).GetImpactId());
                            break;

                        case TokenType.TypeRef:
                            // TypeRefs contribute their plain id rather than an impact id.
                            hash.AddToHash(methodModule.TypeRefTable.GetRowByIndex(metadataToken.TableIndex).GetId());
                            break;

                        case TokenType.Field:
                            CilFieldDefinition field = methodModule.FieldTable.GetRowByIndex(metadataToken.TableIndex);
                            if (field.Name.IsCompilerGenerated)
                            {
                                // Ignore compiler generated names, such as:
                                // <PrivateImplementationDetails>giLCyT6th6qtxroxfUw==
                                break;
                            }

                            hash.AddToHash(field.GetImpactHash());
                            break;

                        case TokenType.Method:
                            CilMethodDefinition referencedMethod = methodModule.MethodDefTable.GetRowByIndex(metadataToken.TableIndex);
                            if (referencedMethod.Name.IsCompilerGenerated)
                            {
                                //Replace the ID of a lamba representing a variable reference in a FSharp unit test with that lambda's implementation.
                                //This allows the implementation itself to reference types, methods, or fields.
                                hash.AddToHash(HashMethod(referencedMethod, context, stackSize - 1));
                            }
                            else
                            {
                                // For ldftn, the target's parameter and return types are hashed as
                                // well as its id.
                                if (opCode == OpCodes.Ldftn)
                                {
                                    hashSignatureForMethodPointer(ref hash, referencedMethod.Signature);
                                }

                                hash.AddToHash(referencedMethod.GetImpactId());
                            }

                            break;
                        case TokenType.MethodSpec:
                            hash.AddToHash(methodModule.MethodSpecTable.GetRowByIndex(metadataToken.TableIndex).GetImpactId());
                            break;

                        case TokenType.MemberRef:
                            // This is a hack put in place to ensure that compiler signing of test referenced
                            // assemblies doesn't kick in. It looks to see if a MemberRef has a user string argument
                            // which points to a file path, and if it is a reference to a referenced assembly
                            // being built into the workspace. If it is then then we omit the file path from the hash.
                            // A better approach would be to avoid using \ style paths, but since our test iteration
                            // mechanisms are not parser based anymore it's not worth worrying about.
                            CilMemberReference memberReference = methodModule.MemberRefTable.GetRowByIndex(metadataToken.TableIndex);
                            if (opCode == OpCodes.Ldftn)
                            {
                                hashSignatureForMethodPointer(ref hash, memberReference.Signature);
                            }

                            hash.AddToHash(memberReference.GetImpactId());

                            if (_referenceAssemblyHashContainer != null)
                            {
                                //This hack is now also used in nCrunch to help determine the relative dependency structure of referenced assemblies in
                                //statically analyzed tests so that the right build order is used.
                                string referencedAssemblyShortName = memberReference.GetReferencedAssemblyShortName();

                                // A reference whose assembly short name is not found, or whose
                                // assembly has no stored hash, adds only the member's impact id.
                                if (referencedAssemblyShortName != null)
                                {
                                    Hash assemblyHash = _referenceAssemblyHashContainer.GetHashOfAssemblyILContents(referencedAssemblyShortName);

                                    if (assemblyHash != null)
                                    {
                                        hash.AddToHash(assemblyHash);
                                    }
                                }

                            }
                            break;
                    }
                    break;

                case OperandType.InlineString:
                    // String literals are hashed unless they are file paths that begin with the
                    // workspace base path, compared ignoring case; paths elsewhere and strings
                    // that are not paths are hashed.
                    CilUserString userString = methodModule.ReadUserString(address.ReadMetadataToken());
                    if (!userString.CheckIsFilePath() || !userString.ToString().StartsWith(_workspaceBasePath, StringComparison.OrdinalIgnoreCase))
                    {
                        userString.Hash(ref hash);
                    }
                    break;
            }
        }

        /// <summary>
        /// Hashes parameter types before the return type, the reverse of the order HashMethod uses.
        /// </summary>
        private void hashSignatureForMethodPointer(ref FNV64 hash, CilMethodSignature signature)
        {
            foreach (var parameter in signature.Parameters)
            {
                hash.AddToHash(parameter.GetImpactId());
            }

            hash.AddToHash(signature.ReturnType.GetImpactId());
        }
    }
}
