/*
 * Reads one row of the MethodDef metadata table in place, decoding each column at a fixed offset
 * from RowAddress: a 4-byte RVA, 2-byte impl flags and 2-byte flags, then the name, signature and
 * parameter indexes, whose widths come from the module. From these columns it exposes the body,
 * signature, parameter rows, custom attributes and generic parameters, and it classifies the
 * method as constructor, accessor, virtual or runtime async. Identity hashes and side-effect
 * results are computed on demand and cached in arrays owned by Module.MethodDefTable, indexed by
 * TableRowIndex. TryResolveASyncTarget scans an async method's body to find its MoveNext.
 */
using System;
using System.Linq;
using System.Text;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Symbols;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Common;
using nCrunch.TestExecution;
using ElementType = nCrunch.Compiler.Cil.CecilCode.ElementType;

namespace nCrunch.Compiler.Cil.Methods
{
    public struct CilMethodDefinition
    {
        public readonly CilModule Module;
        public readonly CilAddress RowAddress;
        public readonly uint TableRowIndex;
        /// <summary>
        /// If any bit of this mask is set in the Flags column, HasBody returns false.
        /// </summary>
        private static readonly ushort _flagsThatExcludeBody = 0x2400;
        /// <summary>
        /// If any bit of this mask is set in the ImplFlags column, HasBody returns false.
        /// </summary>
        private static readonly ushort _implFlagsThatExcludeBody = 0x1007;

        private static readonly ulong _taskTypeId;
        private static readonly ulong _valueTaskTypeId;
        private static readonly ulong _genericTaskTypeId;
        private static readonly ulong _genericValueTaskTypeId;
        private static readonly ulong _systemStringTypeId;

        static CilMethodDefinition()
        {
            // The type ids of Task, ValueTask, their generic forms and String are computed once
            // from namespace and name. They are compared later against ids resolved from
            // signatures and declaring types. The partial id of a void, parameterless MoveNext is
            // also precomputed here for TryResolveASyncTarget.
            _taskTypeId = CilTypeIdGenerator.GenerateTypeId("System.Threading.Tasks", "Task");
            _valueTaskTypeId = CilTypeIdGenerator.GenerateTypeId("System.Threading.Tasks", "ValueTask");
            _genericTaskTypeId = CilTypeIdGenerator.GenerateTypeId("System.Threading.Tasks", "Task`1");
            _genericValueTaskTypeId = CilTypeIdGenerator.GenerateTypeId("System.Threading.Tasks", "ValueTask`1");
            _systemStringTypeId = CilTypeIdGenerator.GenerateTypeId("System", "String");

            _asyncMoveNextMethodPartialId = GetMethodPartialId("MoveNext", ElementType.Void);
        }

        public CilMethodDefinition(CilModule module, CilAddress rowAddress, uint tableRowIndex)
        {
            Module = module;
            RowAddress = rowAddress;
            TableRowIndex = tableRowIndex;
        }

        public static void WriteNewRow(CilManipulationBuffer buffer, uint rva, MethodImplAttributes implFlags, MethodAttributes flags, CilNullTerminatedString name, uint signatureBlobIndex, uint paramTableIndex, CilManipulationBuffer stringBuffer)
        {
            // Writes the columns in the order the readers in this struct expect: RVA, impl flags,
            // flags, name, signature blob index, param index. The name is appended to
            // stringBuffer, and the index that call returns is stored in the row.
            buffer.WriteUInt32(rva);
            buffer.WriteUInt16((ushort)implFlags);
            buffer.WriteUInt16((ushort)flags);
            buffer.WriteUInt32(stringBuffer.WriteString(name));
            buffer.WriteUInt32(signatureBlobIndex);
            buffer.WriteUInt32(paramTableIndex);
        }

        public void DumpAsText(CilTextDumpOperation dumpOperation)
        {
            var rowDumpingCursor = dumpOperation.DeclareRecord(RowAddress, Module.TableInfo[(int)CilTableId.MethodDef].SizePerRowInBytes, "Method Declaration for: " + ToString());
            // The columns are declared in row order, with the same widths the property readers
            // use. The heap and Param index widths depend on the module.
            rowDumpingCursor.DeclareDataRange(4, "RVA", false);
            rowDumpingCursor.DeclareDataRange(2, "ImplFlags", false);
            rowDumpingCursor.DeclareDataRange(2, "Flags", false);
            rowDumpingCursor.DeclareDataRange(Module.StringHeapIndexSize, "Name StringHeapIndex", false);
            rowDumpingCursor.DeclareDataRange(Module.BlobHeapIndexSize, "Signature BlobHeapIndex", false);
            rowDumpingCursor.DeclareDataRange(Module.GetTableIndexSize(CilTableId.Param), "Parameters: Row " + ParamTableIndex + " in Param", false);

            // Only rows that pass HasBody have a body to dump. The signature is dumped in every
            // case.
            if (HasBody)
                Body.DumpAsText(dumpOperation, "@Row" + TableRowIndex + " " + this);

            Signature.DumpAsText(dumpOperation, "Signature for method '" + this + "'");
        }

        public bool HasBody
        {
            get
            {
                // Flags is read at offset 6 and ImplFlags at offset 4, and the RVA must also be
                // non-zero. All three checks must pass. Example: a row with clean flags but an RVA
                // of 0 reports no body.
                if (((RowAddress + 4 + 2).ReadUInt16() & _flagsThatExcludeBody) != 0)
                    return false;

                if (((RowAddress + 4).ReadUInt16() & _implFlagsThatExcludeBody) != 0)
                    return false;

                return RowAddress.ReadUInt32() != 0;
            }
        }

        public MethodImplAttributes ImplFlags => (MethodImplAttributes)(RowAddress + 4).ReadUInt16();

        public bool IsRuntimeAsync
        {
            get
            {
                // True only when the impl flags mark the method Async with the IL code type and
                // the declared return is Task, ValueTask, Task<T> or ValueTask<T>.
                if (hasRuntimeAsyncImplementation)
                    return isRuntimeAsyncReturnType(Signature.ReturnType);

                return false;
            }
        }

        private bool hasRuntimeAsyncImplementation
        {
            get
            {
                var implFlags = ImplFlags;
                // A zero CodeTypeMask field means IL code, so rows with any other code type are
                // excluded.
                return (implFlags & MethodImplAttributes.Async) != 0 && (implFlags & MethodImplAttributes.CodeTypeMask) == 0;
            }
        }

        private bool isRuntimeAsyncReturnType(CilTypeSignature returnType)
        {
            var signatureType = returnType.SignatureType;

            // Generic instances such as Task<int> are matched by their template type, and plain
            // class or value-type returns are matched by the type itself. Any other element type,
            // such as void, gives false.
            if (signatureType == ElementType.GenericInst)
            {
                var returnTypeGeneric = returnType.GetGenericTemplateType().GetReferencedTypeId(Module);
                return returnTypeGeneric == _genericTaskTypeId || returnTypeGeneric == _genericValueTaskTypeId;
            }

            if (signatureType == ElementType.Class || signatureType == ElementType.ValueType)
            {
                var returnTypeId = returnType.GetTypeDefOrRefIndex().GetReferencedTypeId(Module);
                return returnTypeId == _taskTypeId || returnTypeId == _valueTaskTypeId;
            }

            return false;
        }

        public CilTypeSignature? BodyReturnType
        {
            get
            {
                // For a runtime-async method the body returns the awaited result: Task<int> gives
                // int, and plain Task or ValueTask give null. Void gives null. Every other case
                // returns the signature's return type unchanged.
                var signatureReturnType = Signature.ReturnType;
                if (hasRuntimeAsyncImplementation && isRuntimeAsyncReturnType(signatureReturnType))
                {
                    if (signatureReturnType.SignatureType != ElementType.GenericInst)
                        return null;

                    // Only the first generic argument is taken, which is the result type of
                    // Task<T> and ValueTask<T>.
                    var asyncReturnType = signatureReturnType.GenericSignatureTypes.GetEnumerator();
                    asyncReturnType.MoveNext();

                    return asyncReturnType.Current;
                }

                if (signatureReturnType.SignatureType == ElementType.Void)
                    return null;

                return signatureReturnType;
            }
        }

        public MethodAttributes Flags => (MethodAttributes)(RowAddress + 4 + 2).ReadUInt16();

        public CilMethodBody Body
        {
            get
            {
                // The RVA column at row offset 0 is mapped through the module's PE headers to an
                // address in the image.
                var rva = RowAddress.ReadRelativeVirtualAddress();
                var bodyPosition = rva.TryConvertToCilAddress(Module.PeHeaders);

                // Can only call this if there is a body
                return new CilMethodBody(bodyPosition.Value, Module);
            }
        }

        public CilNullTerminatedString Name => Module.ReadString(RowAddress + 4 + 2 + 2);

        public CilMethodParameterMergedEnumerable Parameters => new CilMethodParameterMergedEnumerable(Signature.Parameters, ParamList);

        public CilMethodSignature Signature
        {
            get
            {
                // The name index follows 8 bytes of RVA and flags, so the signature's blob index
                // starts at 8 plus the string index width.
                var address = Module.ReadBlobAsAddress(RowAddress + 4 + 2 + 2 + Module.StringHeapIndexSize);
                // Blob heap entries begin with a compressed length. Skipping it makes the
                // signature start at its first real byte.
                address.AdvanceOverCompressedUInt32();
                return new CilMethodSignature(address, Module);
            }
        }

        /// <summary>
        /// Example: with a 4-byte string index and a 2-byte blob index, the Param index column
        /// starts at offset 8 + 4 + 2 = 14.
        /// </summary>
        public uint ParamTableIndex => Module.ReadTableIndex(RowAddress + 4 + 2 + 2 + Module.StringHeapIndexSize + Module.BlobHeapIndexSize, CilTableId.Param);

        public CilTableSection<CilParam, CilModule> ParamList
        {
            get
            {
                var methodDefTable = Module.MethodDefTable;

                // A method's Param rows run from its own ParamTableIndex up to the next method
                // row's ParamTableIndex. The last MethodDef row has no next row, so -1 cast to
                // uint, i.e. uint.MaxValue, is passed as the bound.
                var nextIndex = TableRowIndex + 1;
                var nextMethodParamTableIndex = (uint)(methodDefTable.IsValidIndex(nextIndex) ? (int)methodDefTable.GetRowByIndex(nextIndex).ParamTableIndex : -1);
                return new CilTableSection<CilParam, CilModule>(Module, Module.TableInfo[(int)CilTableId.Param], ParamTableIndex, nextMethodParamTableIndex, (module, rowAddress, tableRowIndex) => new CilParam(module, rowAddress, tableRowIndex));
            }
        }

        public bool IsOverridingMethod
        {
            get
            {
                var flags = Flags;
                // A virtual method whose vtable layout bits are zero reuses an inherited slot
                // instead of requesting a new one, and that is what counts as overriding here. A
                // non-virtual method always gives false.
                if ((flags & MethodAttributes.Virtual) == 0)
                    return false;
                return (flags & MethodAttributes.VtableLayoutMask) == 0;
            }
        }

        public bool IsVirtual => (Flags & MethodAttributes.Virtual) != 0;

        /// <summary>
        /// Both name flags are required along with the name, so a method named ".ctor" without them
        /// does not count.
        /// </summary>
        public bool IsInstanceConstructor => IsSpecialName && IsRuntimeSpecialName && Name == ".ctor";

        public bool IsGetter
        {
            get
            {
                // An accessor needs SpecialName and HideBySig in addition to the get_ or set_
                // prefix. The name alone is not enough.
                if (IsSpecialName && HideBySignature)
                    return Name.StartsWith("get_");

                return false;
            }
        }

        public bool IsSetter
        {
            get
            {
                if (IsSpecialName && HideBySignature)
                    return Name.StartsWith("set_");
                return false;
            }
        }

        public bool IsStatic => (Flags & MethodAttributes.Static) != 0;

        public bool IsConstructor => IsSpecialName && IsRuntimeSpecialName && (Name == ".ctor" || Name == ".cctor");

        public bool IsSpecialName => (Flags & MethodAttributes.SpecialName) != 0;

        public bool HideBySignature => (Flags & MethodAttributes.HideBySig) != 0;

        public bool IsRuntimeSpecialName => (Flags & MethodAttributes.RTSpecialName) != 0;

        public bool IsAbstract => (Flags & MethodAttributes.Abstract) != 0;


        /// <summary>
        /// The result is computed once per row and cached. Recursive calls go through this
        /// property, so a method that recurses back to itself before its state is stored is
        /// treated as having possible side effects.
        /// </summary>
        public bool HasPossibleSideEffects
        {
            get
            {
                // The state lives in the table-owned array, so every CilMethodDefinition value for
                // this row shares one cached result.
                var knownState = Module.MethodDefTable.MethodSideEffectStateByTableRowIndex[TableRowIndex];
                if (knownState == MethodSideEffectState.Unknown)
                {
                    Module.MethodDefTable.MethodSideEffectStateByTableRowIndex[TableRowIndex] = MethodSideEffectState.HasPossibleSideEffects;
                    knownState = calculateIfMethodHasPotentialSideEffects() ? MethodSideEffectState.HasPossibleSideEffects : MethodSideEffectState.NoSideEffects;
                    Module.MethodDefTable.MethodSideEffectStateByTableRowIndex[TableRowIndex] = knownState;
                }

                return knownState == MethodSideEffectState.HasPossibleSideEffects;
            }
        }

        private bool calculateIfMethodHasPotentialSideEffects()
        {
            // A row that HasBody rejects cannot be inspected, so it counts as possibly having side
            // effects.
            if (!HasBody)
                return true;

            // Every method declared on System.String is treated as free of side effects without
            // scanning its body.
            if (ResolveDeclaringType().GetId() == _systemStringTypeId)
                return false;

            CilMetadataToken? constraint = null;

            // Returns true at the first instruction that may change state. Calli, newobj, stfld
            // and stsfld always count. A constrained prefix records its type token, and a callvirt
            // passes only when that type resolves to an enum definition. Calls to a MethodDef or
            // MethodSpec use the callee's cached result. A MemberRef call counts unless it
            // resolves to a definition with no side effects. Example: ldarg.0; ldfld; ret reaches
            // the end and gives false.
            foreach (var instruction in Body)
            {
                if (instruction.OpCode.Code == Code.Constrained)
                    constraint = instruction.GetOperandAsToken();
                else switch (instruction.OpCode.Code)
                {
                case Code.Calli:
                case Code.Newobj:
                case Code.Stfld:
                case Code.Stsfld:
                    return true;
                case Code.Callvirt:
                    if (!constraint.HasValue)
                        return true;

                    var callvirtConstraintType = constraint.Value.TryResolveTypeDefinition(Module);
                    if (!callvirtConstraintType.HasValue)
                        return true;

                    if (callvirtConstraintType.Value.IsEnum())
                        break;

                    return true;
                case Code.Call:
                    var token = instruction.GetOperandAsToken();
                    switch (token.TokenType)
                    {
                    case TokenType.Method:
                        var calledMethod = Module.MethodDefTable.GetRowByIndex(token.TableIndex);
                        if (calledMethod.HasPossibleSideEffects)
                            return true;
                        break;
                    case TokenType.MemberRef:
                        var calledMemberReference = Module.MemberRefTable.GetRowByIndex(token.TableIndex);
                        var calledMemberDefinition = calledMemberReference.TryResolveMethodDefinition();
                        if (calledMemberDefinition != null)
                        {
                            if (!calledMemberDefinition.Value.HasPossibleSideEffects)
                                break;
                        }
                        return true;
                    case TokenType.MethodSpec:
                        var calledGenericMethod = Module.MethodSpecTable.GetRowByIndex(token.TableIndex);
                        if(calledGenericMethod.ResolveTemplateMethod().HasPossibleSideEffects)
                            return true;

                        break;
                    }
                    break;
                }
            }

            // Opcodes not listed above, call tokens of other types, and calls whose targets passed
            // do not count.
            return false;
        }

        public CilTypeDefinition ResolveDeclaringType()
        {
            // The declaring type is looked up in the TypeDef table from this method's row index.
            return Module.TypeDefTable.GetRowByMethodDefIndex(TableRowIndex);
        }

        public CilCustomAttributeEnumerable? PropertyCustomAttributes
        {
            get
            {
                // Null when the method semantics table links no property to this method. Otherwise
                // the attributes returned belong to the property, not the method.
                var propertyIndex = Module.MethodSemanticsTable.GetPropertyRowIndexForMethod(TableRowIndex);
                if (propertyIndex == null)
                    return null;

                var index = new CilHasCustomAttributeCodedIndex(CilHasCustomAttributeParentType.Property, propertyIndex.Value);
                return new CilCustomAttributeEnumerable(Module, index);
            }
        }

        public CilCustomAttributeEnumerable CustomAttributes
        {
            get
            {
                var index = new CilHasCustomAttributeCodedIndex(CilHasCustomAttributeParentType.MethodDef, TableRowIndex);
                return new CilCustomAttributeEnumerable(Module, index);
            }
        }

        public CilInheritingMethodCustomAttributeEnumerable CustomAttributesWithInheritance
        {
            get
            {
                var index = new CilHasCustomAttributeCodedIndex(CilHasCustomAttributeParentType.MethodDef, TableRowIndex);
                return new CilInheritingMethodCustomAttributeEnumerable(Module, index, this);
            }
        }

        public CilChainedHashedIndexEnumerable<CilGenericParam> GenericParameters => Module.GenericParamTable.GetGenericParametersForMethodDefinition(TableRowIndex);

        public bool HasGenericParameters => Module.GenericParamTable.CheckMethodHasGenericParameters(TableRowIndex);

        public ulong GenericParameterHash => Module.GenericParamTable.GetGenericParameterHashForMethodDefinition(TableRowIndex);

        public ICilSequencePointIndex IndexSequencePoints(ICilSequencePointIndex index = null)
        {
            // Uses the given index, or creates one from the module's symbols source when none is
            // given. Returns null when there is no symbols source or when this method's sequence
            // points could not be indexed. Body is read here, so the row needs a body.
            if (index == null)
                index = Module.SymbolsDataSource?.CreateSequencePointIndex();

            if (index != null && index.TryIndexMethodSequencePoints(Body, TableRowIndex))
                return index;

            return null;
        }

        public ulong GetId()
        {
            // The partial id, built from name and signature, is hashed together with the declaring
            // type's id. Identical methods in different types therefore get different ids.
            return ConvertPartialIdToId(GetPartialId(), ResolveDeclaringType());
        }

        public static ulong ConvertPartialIdToId(ulong partialId, CilTypeDefinition declaringType)
        {
            // Seeds FNV64 with the partial id and then adds the type id. GetMethodId repeats these
            // two steps. TryResolveASyncTarget calls this method so that its ids match the ones
            // GetMethodById indexed through GetId.
            var result = new FNV64(partialId);
            result.AddToHash(declaringType.GetId());
            return result.Value;
        }

        public static ulong GetMethodId(ulong declaringTypeId, string methodName, CecilCode.ElementType returnType, params CecilCode.ElementType[] parameterTypes)
        {
            var result = new FNV64(GetMethodPartialId(methodName, returnType, parameterTypes));
            result.AddToHash(declaringTypeId);
            return result.Value;
        }

        public static ulong GetMethodPartialId(string methodName, CecilCode.ElementType returnType, params CecilCode.ElementType[] parameterTypes)
        {
            // Uses the same seed and order as GetPartialId, name first and then signature, but the
            // signature is built only from the given element types.
            var result = new FNV64(2166136261);

            (new CilString(methodName)).Hash(ref result);
            CilMethodSignature.CreateSimplisticSignature(returnType, parameterTypes).Hash(ref result);

            return result.Value;
        }

        public ulong GetPartialId()
        {
            // Zero marks an empty slot, so a hash that happens to be zero is recomputed on every
            // call instead of being cached.
            var cachedHash = Module.MethodDefTable.MethodPartialIdCache[TableRowIndex];
            if (cachedHash != 0)
                return cachedHash;

            var result = new FNV64(2166136261);

            Name.Hash(ref result);
            Signature.Hash(ref result);

            Module.MethodDefTable.MethodPartialIdCache[TableRowIndex] = result.Value;
            return result.Value;
        }

        public ulong GetImpactId()
        {
            var cachedHash = Module.MethodDefTable.MethodImpactIdHashCache[TableRowIndex];
            if (cachedHash != 0)
                return cachedHash;

            // Unlike the partial id, only the name, the generic parameter count and the declaring
            // type's impact id are hashed, so parameter and return types are ignored. Example:
            // Foo(int) and Foo(string) in one type, neither generic, share an impact id.
            var result = new FNV64(2166136261);

            Name.Hash(ref result);
            result.AddToHash(Signature.GenericParameterCount);
            result.AddToHash(ResolveDeclaringType().GetImpactId());

            Module.MethodDefTable.MethodImpactIdHashCache[TableRowIndex] = result.Value;
            return result.Value;
        }

        public override string ToString()
        {
            var signature = Signature;
            // Produces "ReturnType DeclaringType::Name(param, param)", with parameters separated
            // by ", ".
            var builder = new StringBuilder(signature.ReturnType.ToString());
            builder.Append(" " + ResolveDeclaringType().FullName + "::" + Name + "(");

            var first = true;
            foreach (var parameter in signature.Parameters)
            {
                if (first)
                    first = false;
                else
                    builder.Append(", ");
                builder.Append(parameter);
            }

            builder.Append(")");
            return builder.ToString();
        }

        /// <summary>
        /// A MethodDef token carrying this row index. TransientIdentifier pairs it with the
        /// module's identity hash.
        /// </summary>
        public CilMetadataToken MetadataToken => new CilMetadataToken(TokenType.Method, TableRowIndex);

        public TransientClassMethodIdentifier TransientIdentifier => new TransientClassMethodIdentifier(Module.IdentityHash, MetadataToken.Token);

        private static ulong _asyncMoveNextMethodPartialId;

        public bool CheckIsASync()
        {
            // Returns true when any attribute's type id equals the AsyncStateMachineAttribute id.
            foreach (var attribute in CustomAttributes)
            {
                if (attribute.GetAttributeTypeId() == CilKnownTypeIds.ASyncStateMachineAttribute)
                    return true;
            }

            return false;
        }

        public CilMethodDefinition? TryResolveASyncTarget()
        {
            // When the body contains a newobj, the first one decides. Its constructor must be a
            // MethodDef, otherwise the result is null at once, and MoveNext is looked up on that
            // constructor's declaring type. With no newobj, the first value-type local that
            // resolves to a type definition is used in the same way. Null when the method is not
            // async or nothing matches.
            if (!CheckIsASync())
                return null;

            foreach (CilInstruction instruction in Body)
            {
                if (instruction.OpCode == OpCodes.Newobj)
                {
                    var constructorReference = instruction.GetOperandAsToken();
                    if (constructorReference.TokenType != TokenType.Method)
                      return null;

                    var constructor = Module.MethodDefTable.GetRowByIndex(constructorReference.TableIndex);
                    var concreteEnumeratorType = constructor.ResolveDeclaringType();
                    // Combines the precomputed partial id of a void, parameterless MoveNext with
                    // the state machine type's id. The lookup therefore only finds a MoveNext of
                    // that exact shape.
                    return Module.MethodDefTable.GetMethodById(ConvertPartialIdToId(_asyncMoveNextMethodPartialId, concreteEnumeratorType));
                }
            }

            var variables = Body.Variables;
            if (variables != null)
            {
                foreach (var variable in variables.Value)
                    if (variable.SignatureType == ElementType.ValueType)
                    {
                        var valueTypeDefinition = variable.TryResolveTypeDefinition();
                        if (valueTypeDefinition != null)
                            return Module.MethodDefTable.GetMethodById(ConvertPartialIdToId(_asyncMoveNextMethodPartialId, valueTypeDefinition.Value));
                    }
            }

            return null;
        }

        public bool Equals(CilMethodDefinition method)
        {
            // Only RowAddress is compared, not Module. GetHashCode hashes the same address, so
            // equality and hashing agree.
            return method.RowAddress == RowAddress;
        }

        public override bool Equals(object obj)
        {
            if (obj is CilMethodDefinition)
            {
                // ReSharper disable once CanBeReplacedWithTryCastAndCheckForNull
                return ((CilMethodDefinition)obj).RowAddress == RowAddress;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return RowAddress.GetHashCode();
        }
    }
}
