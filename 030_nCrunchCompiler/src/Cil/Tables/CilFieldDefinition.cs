/*
 * Wraps one row of the Field metadata table and reads its flags, name and signature from the row
 * address each time a property is asked. GetId and GetImpactHash turn the row into 64-bit
 * identifiers. The impact hash covers the name, parent type, flags, signature and any constant,
 * and it is memoized in the field table's per-row cache.
 * GetTargetMethodForAssignedLambdaExpression scans the declaring type's instance constructors for
 * the method whose pointer is stored into this field. Parent type and constant lookups go through
 * module-wide tables.
 */
using System;
using System.Linq.Expressions;
using nCrunch.Common;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
using CilFieldAttributes = Mono.Cecil.FieldAttributes;
using nCrunch.Compiler.Cil.CecilCode;

namespace nCrunch.Compiler.Cil.Tables
{
    public struct CilFieldDefinition
    {
        [NonSerialized] public readonly CilAddress RowAddress;
        [NonSerialized] public readonly CilModule Module;

        /// <summary>
        /// 1-based row number in the Field table. It keys the constant lookup, the parent-type map,
        /// the impact hash cache and the stfld match below.
        /// </summary>
        [NonSerialized] public readonly uint TableRowIndex;

        public CilFieldDefinition(CilModule module, CilAddress rowAddress, uint tableRowIndex)
        {
            Module = module;
            RowAddress = rowAddress;
            TableRowIndex = tableRowIndex;
        }

        /// <summary>
        /// Declares the row's three columns in order: 2-byte flags, then a string heap index and a
        /// blob heap index, whose widths come from the module's heap index sizes.
        /// </summary>
        public void DumpAsText(CilTextDumpOperation dumpOperation)
        {
            dumpOperation.DeclareDataRange(RowAddress, 2, "Field Flags");
            dumpOperation.DeclareDataRange(RowAddress + 2, Module.StringHeapIndexSize, "Field Name '" + Name + "'");
            dumpOperation.DeclareDataRange(RowAddress + 2 + Module.StringHeapIndexSize, Module.BlobHeapIndexSize, "Type Signature '" + Signature + "'");            
        }

        public CilFieldAttributes Flags
        {
            get { return (CilFieldAttributes)RowAddress.ReadUInt16(); }
        }

        public bool IsStatic
        {
            get { return (Flags & CilFieldAttributes.Static) != 0; }
        }

        public bool HasRva
        {
            get { return (Flags & CilFieldAttributes.HasFieldRVA) != 0; }
        }
        
        public CilNullTerminatedString Name
        {
            get { return Module.ReadString(RowAddress + 2); }
        }

        public CilTypeSignature Signature
        {
            get
            {
                // Resolves the blob index and steps past the blob's compressed length. The + 1
                // below then skips the signature's leading field-signature byte, so the type
                // signature starts at the type itself.
                var rowSignatureAddress = Module.ReadBlobAsAddress(RowAddress + 2 + Module.StringHeapIndexSize);
                rowSignatureAddress.AdvanceOverCompressedUInt32();

                return new CilTypeSignature(rowSignatureAddress + 1, Module);
            }
        }

        public CilCustomAttributeEnumerable CustomAttributes
        {
            get { return new CilCustomAttributeEnumerable(Module, new CilHasCustomAttributeCodedIndex(CilHasCustomAttributeParentType.Field, TableRowIndex)); }
        }

        public CilConstantValue? ConstantValue
        {
            get
            {
                // The constant table yields a nullable row; the second Value takes that row's own
                // constant value.
                var constant = Module.ConstantTable.GetConstantForField(TableRowIndex);
                if (constant == null)
                    return null;

                return constant.Value.Value;
            }
        }

        public CilTypeDefinition ParentType
        {
            get { return Module.FieldTable.GetFieldParentType(TableRowIndex); }
        }

        public override string ToString()
        {
            return Signature + " " + Name;
        }

        /// <summary>
        /// Seeds the hash with the declaring type's id and adds the name. The id therefore
        /// identifies the field by type and name, not by table row, and ignores the signature.
        /// </summary>
        public ulong GetId()
        {
            var hash = new FNV64(ParentType.GetId());
            Name.Hash(ref hash);
            return hash.Value;
        }

        /// <summary>
        /// Returns the memoized hash when it is present. A zero cache entry means "not yet
        /// computed", so a hash that happens to equal 0 is recomputed on every call.
        /// </summary>
        public ulong GetImpactHash()
        {
            var cachedHashValue = Module.FieldTable.FieldImpactHashCache[(int)TableRowIndex];
            if (cachedHashValue != 0)
                return cachedHashValue;

            var hash = new FNV64(2166136261);
            Name.Hash(ref hash);
            hash.AddToHash(ParentType.GetImpactId());
            hash.AddToHash(RowAddress.ReadUInt16());
            hash.AddToHash(Signature.GetImpactId());

            var constantValue = ConstantValue;
            if (constantValue.HasValue)
                constantValue.Value.Hash(ref hash);

            // The cache is indexed by row number and has one extra slot, so rows 1..NumberOfRows
            // fit without shifting.
            Module.FieldTable.FieldImpactHashCache[(int)TableRowIndex] = hash.Value;

            return hash.Value;
        }

        /// <summary>
        /// Checks each instance constructor of the declaring type in turn and returns the first
        /// match. Returns null when no constructor stores a method pointer into this field.
        /// </summary>
        public CilMethodDefinition? GetTargetMethodForAssignedLambdaExpression()
        {
            foreach (var method in ParentType.Methods)
            {
                if (!method.IsInstanceConstructor)
                    continue;

                var matchedMethod = getDelegateTargetForFieldFromTypeConstructor(method);
                if (matchedMethod != null)
                    return matchedMethod;
            }

            return null;
        }

        /// <summary>
        /// Walks the body and keeps the most recent ldftn. On a stfld that targets this Field row,
        /// it returns that ldftn's method if its token is a MethodDef. The remembered ldftn is
        /// never cleared, so a stfld pairs with the nearest earlier ldftn however far back it is. A
        /// stfld with no earlier ldftn, or one whose ldftn holds a non-MethodDef token, is passed
        /// over and scanning continues.
        /// </summary>
        private CilMethodDefinition? getDelegateTargetForFieldFromTypeConstructor(CilMethodDefinition constructor)
        {
            if (!constructor.HasBody)
                return null;

            CilInstruction? loadFtnInstruction = null;

            foreach (var instruction in constructor.Body)
            {
                if (instruction.OpCode == OpCodes.Ldftn)
                    loadFtnInstruction = instruction;
                else if (instruction.OpCode == OpCodes.Stfld)
                {
                    var field = instruction.GetOperandAsToken();
                    
                    if (field.TokenType == CecilCode.TokenType.Field && field.TableIndex == TableRowIndex)
                        if (loadFtnInstruction != null)
                        {
                            var method = loadFtnInstruction.Value.GetOperandAsToken();
                            if (method.TokenType == CecilCode.TokenType.Method)
                                return Module.MethodDefTable.GetRowByIndex(method.TableIndex);
                        }
                }
            }

            return null;
        }
    }
}
