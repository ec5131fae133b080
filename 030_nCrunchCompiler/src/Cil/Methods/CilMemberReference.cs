/*
 * Reads one MemberRef metadata row: a parent coded index, a name string index and a signature blob
 * index, in that order. Each column's offset is the sum of the widths of the columns before it.
 * Most members first read ReferencedType and branch on whether the parent is a TypeRef, TypeDef or
 * TypeSpec to look it up in the module's tables. The struct also builds FNV64-based identities for
 * the member, caches per-row method and impact hashes in the module's MemberRef table, and
 * resolves method references by looking up an id in the declaring type's module.
 */
#region

using System;
using nCrunch.Common;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

#endregion

namespace nCrunch.Compiler.Cil.Methods
{
    public struct CilMemberReference
    {
        private readonly CilAddress _rowAddress;
        private readonly CilModule _module;
        /// <summary>
        /// Row index into the MemberRef table; the hash caches are indexed by it as well.
        /// </summary>
        public readonly uint TableRowIndex;

        public CilMemberReference(CilModule module, CilAddress rowAddress, uint tableRowIndex)
        {
            _rowAddress = rowAddress;
            _module = module;
            TableRowIndex = tableRowIndex;
        }

        public static void WriteNewRow(
            CilManipulationBuffer buffer,
            CilMethodDefinition referencedMethod,
            uint typeRowIndex,
            CilManipulationBuffer stringBuffer,
            uint signatureBlobIndex)
        {
            // Columns are written in row order. The parent is always encoded as a TypeRef at the
            // given row index, and the name column holds the offset the string buffer returns when
            // the name is written.
            buffer.WriteUInt32(new CilMemberRefParentIndex(CilMemberRefParentType.TypeRef, typeRowIndex).CodedIndex);
            buffer.WriteUInt32(stringBuffer.WriteString(referencedMethod.Name));
            buffer.WriteUInt32(signatureBlobIndex);
        }

        public void DumpAsText(CilTextDumpOperation dumpOperation)
        {
            // The three declared ranges follow the row's column order, so their sizes must match
            // the widths the readers below use.
            var dumpRecord = dumpOperation.DeclareRecord(
                _rowAddress, _module.TableInfo[10].SizePerRowInBytes, "Member reference: " + ToString());

            dumpRecord.DeclareDataRange(_module.GetCodedIndexSize(CilCodedIndexType.MemberRefParent), ReferencedType.ToString());
            dumpRecord.DeclareDataRange(_module.StringHeapIndexSize, "Name: " + MemberName);
            dumpRecord.DeclareDataRange(_module.BlobHeapIndexSize, "Signature");
        }

        public CilMemberRefParentIndex ReferencedType
        {
            get { return new CilMemberRefParentIndex(_module.ReadCodedIndex(_rowAddress, CilCodedIndexType.MemberRefParent)); }
        }

        public CilNullTerminatedString MemberName
        {
            // The name column starts right after the parent coded index, whose width depends on
            // the module.
            get { return _module.ReadString(_rowAddress + _module.GetCodedIndexSize(CilCodedIndexType.MemberRefParent)); }
        }

        public CilMethodSignature Signature
        {
            get
            {
                var signatureAddress = _module.ReadBlobAsAddress(
                    _rowAddress + _module.GetCodedIndexSize(CilCodedIndexType.MemberRefParent) + _module.StringHeapIndexSize);

                // The blob begins with a compressed unsigned integer, which is skipped so the
                // signature reader starts at the signature bytes.
                signatureAddress.AdvanceOverCompressedUInt32();
                return new CilMethodSignature(signatureAddress, _module);
            }
        }

        public CilTypeSignature GetReferencedTypeAsTypeSignature()
        {
            var referencedType = ReferencedType;
            // Only a TypeSpec parent can be read as a type signature; any other parent kind
            // throws.
            if (referencedType.ParentType != CilMemberRefParentType.TypeSpec)
                throw new NotSupportedException(referencedType.ParentType.ToString());

            return _module.TypeSpecTable.GetRowByIndex(referencedType.TableIndex);
        }

        public CilMetadataToken GetReferencedTypeAsMetadataToken()
        {
            // Maps the parent coded index onto a metadata token of the matching kind; any other
            // parent kind throws.
            var referencedType = ReferencedType;
            switch (referencedType.ParentType)
            {
                case CilMemberRefParentType.TypeRef:
                    return new CilMetadataToken(CecilCode.TokenType.TypeRef, referencedType.TableIndex);

                case CilMemberRefParentType.TypeDef:
                    return new CilMetadataToken(CecilCode.TokenType.TypeDef, referencedType.TableIndex);

                case CilMemberRefParentType.TypeSpec:
                    return new CilMetadataToken(CecilCode.TokenType.TypeSpec, referencedType.TableIndex);

                default:
                    throw new NotSupportedException(referencedType.ParentType.ToString());
            }
        }

        public ulong GetReferencedTypeId()
        {
            var referencedType = ReferencedType;
            switch (referencedType.ParentType)
            {
                case CilMemberRefParentType.TypeRef:
                    var typeRef = _module.TypeRefTable.GetRowByIndex(referencedType.TableIndex);
                    return typeRef.GetId();

                case CilMemberRefParentType.TypeDef:
                    var typeDef = _module.TypeDefTable.GetRowByIndex(referencedType.TableIndex);
                    return typeDef.GetId();

                case CilMemberRefParentType.TypeSpec:
                    var typeSpec = _module.TypeSpecTable.GetRowByIndex(referencedType.TableIndex);
                    return typeSpec.GetId();

                default:
                    throw new NotSupportedException(referencedType.ParentType.ToString());
            }
        }

        public ulong GetReferencedTypeImpactId()
        {
            // A TypeRef parent contributes its plain id, while TypeDef and TypeSpec parents
            // contribute an impact id. Any parent kind other than TypeRef or TypeDef is read from
            // the TypeSpec table.
            var referencedType = ReferencedType;
            switch (referencedType.ParentType)
            {
                case CilMemberRefParentType.TypeRef:
                    return _module.TypeRefTable.GetRowByIndex(referencedType.TableIndex).GetId();

                case CilMemberRefParentType.TypeDef:
                    return _module.TypeDefTable.GetRowByIndex(referencedType.TableIndex).GetImpactId();

                default:
                    return _module.TypeSpecTable.GetRowByIndex(referencedType.TableIndex).GetImpactId();
            }
        }

        public bool DeclaringTypeIsValueType()
        {
            var referencedType = ReferencedType;
            CilTypeDefinition typeDefinition;

            switch (referencedType.ParentType)
            {
                case CilMemberRefParentType.TypeRef:
                    var typeRef = _module.TypeRefTable.GetRowByIndex(referencedType.TableIndex);
                    typeDefinition = typeRef.ResolveDefinition();
                    return typeDefinition.IsValueType;

                case CilMemberRefParentType.TypeDef:
                    typeDefinition = _module.TypeDefTable.GetRowByIndex(referencedType.TableIndex);
                    return typeDefinition.IsValueType;

                case CilMemberRefParentType.TypeSpec:
                    var typeSpec = _module.TypeSpecTable.GetRowByIndex(referencedType.TableIndex);
                    // Only generic-instance type specs are checked by resolving their closest
                    // definition; other type specs report false without being resolved.
                    return typeSpec.SignatureType == CecilCode.ElementType.GenericInst &&
                           typeSpec.TryResolveClosestTypeDefinition().Value.IsValueType;

                default:
                    throw new NotSupportedException(referencedType.ParentType.ToString());
            }
        }

        /// <summary>
        /// Unlike ResolveDeclaringType, this accepts a TypeSpec parent and resolves it to its
        /// closest definition, which can be null.
        /// </summary>
        public CilTypeDefinition? TryResolveDeclaringType()
        {
            var referencedType = ReferencedType;
            switch (referencedType.ParentType)
            {
                case CilMemberRefParentType.TypeRef:
                    var typeRef = _module.TypeRefTable.GetRowByIndex(referencedType.TableIndex);
                    return typeRef.ResolveDefinition();

                case CilMemberRefParentType.TypeDef:
                    return _module.TypeDefTable.GetRowByIndex(referencedType.TableIndex);

                case CilMemberRefParentType.TypeSpec:
                    var typeSpec = _module.TypeSpecTable.GetRowByIndex(referencedType.TableIndex);
                    return typeSpec.TryResolveClosestTypeDefinition();

                default:
                    throw new NotSupportedException(referencedType.ParentType.ToString());
            }
        }

        public CilTypeSignature ResolveDeclaringTypeSpec()
        {
            var referencedType = ReferencedType;
            if (referencedType.ParentType != CilMemberRefParentType.TypeSpec)
                throw new NotSupportedException(referencedType.ParentType.ToString());

            return _module.TypeSpecTable.GetRowByIndex(referencedType.TableIndex);
        }

        public CilTypeDefinition ResolveDeclaringType()
        {
            var referencedType = ReferencedType;
            // Only TypeRef and TypeDef parents resolve here; TypeSpec and all other kinds throw.
            switch (referencedType.ParentType)
            {
                case CilMemberRefParentType.TypeRef:
                    var typeRef = _module.TypeRefTable.GetRowByIndex(referencedType.TableIndex);
                    return typeRef.ResolveDefinition();

                case CilMemberRefParentType.TypeDef:
                    return _module.TypeDefTable.GetRowByIndex(referencedType.TableIndex);
            }

            throw new NotSupportedException(referencedType.ParentType.ToString());
        }

        public string ResolveDeclaringTypeFullName()
        {
            var referencedType = ReferencedType;
            switch (referencedType.ParentType)
            {
                case CilMemberRefParentType.TypeRef:
                    var typeRef = _module.TypeRefTable.GetRowByIndex(referencedType.TableIndex);
                    return typeRef.FullName;

                case CilMemberRefParentType.TypeDef:
                    var typeDef = _module.TypeDefTable.GetRowByIndex(referencedType.TableIndex);
                    return typeDef.FullName;

                // Any parent kind other than TypeRef or TypeDef is rendered from the TypeSpec
                // table.
                default:
                    return _module.TypeSpecTable.GetRowByIndex(referencedType.TableIndex).ToString();
            }
        }

        public CilNullTerminatedString ResolveDeclaringTypeShortName()
        {
            var referencedType = ReferencedType;
            switch (referencedType.ParentType)
            {
                case CilMemberRefParentType.TypeRef:
                    var typeRef = _module.TypeRefTable.GetRowByIndex(referencedType.TableIndex);
                    return typeRef.Name;

                case CilMemberRefParentType.TypeDef:
                    var typeDef = _module.TypeDefTable.GetRowByIndex(referencedType.TableIndex);
                    return typeDef.Name;

                case CilMemberRefParentType.TypeSpec:
                    var typeSpec = _module.TypeSpecTable.GetRowByIndex(referencedType.TableIndex);
                    return typeSpec.Name;
            }

            throw new NotSupportedException(referencedType.ParentType.ToString());
        }

        public override string ToString()
        {
            var referencedType = ReferencedType;
            // The result has the form "ReturnType DeclaringType::", followed by the signature
            // formatted with the member name.
            var referencedTypeString = Signature.ReturnType + " ";

            switch (referencedType.ParentType)
            {
                case CilMemberRefParentType.TypeRef:
                    referencedTypeString += _module.TypeRefTable.GetRowByIndex(referencedType.TableIndex);
                    break;

                case CilMemberRefParentType.TypeDef:
                    referencedTypeString += _module.TypeDefTable.GetRowByIndex(referencedType.TableIndex);
                    break;

                case CilMemberRefParentType.TypeSpec:
                    referencedTypeString += _module.TypeSpecTable.GetRowByIndex(referencedType.TableIndex).ToString();
                    break;

                // For an unrecognized parent kind, the member name is printed in place of the
                // declaring type.
                default:
                    referencedTypeString += MemberName.ToString();
                    break;
            }

            return referencedTypeString + "::" + Signature.ToString(MemberName);
        }

        public string GetReferencedAssemblyShortName()
        {
            var referencedType = ReferencedType;

            // Only a TypeRef parent yields an assembly name; every other parent kind gives null.
            return referencedType.ParentType == CilMemberRefParentType.TypeRef ?
                       _module.TypeRefTable.GetRowByIndex(referencedType.TableIndex).DeclaringAssemblyShortName :
                       null;
        }

        public CilMethodDefinition? TryResolveMethodDefinition()
        {
            // The partial id of name and signature is combined with the resolved declaring type
            // into a full method id. That id is looked up in the declaring type's own module, so
            // references into other modules resolve there. A null declaring type gives null.
            var declaringType = TryResolveDeclaringType();

            if (declaringType == null)
                return null;

            return declaringType.Value.Module.MethodDefTable.GetMethodById(
                CilMethodDefinition.ConvertPartialIdToId(GetPartialMethodId(), declaringType.Value)).Value;
        }

        public CilMethodDefinition ResolveMethodDefinition()
        {
            var declaringType = ResolveDeclaringType();

            return declaringType.Module.MethodDefTable.GetMethodById(
                CilMethodDefinition.ConvertPartialIdToId(GetPartialMethodId(), declaringType)).Value;
        }

        /// <summary>
        /// A field hashes the declaring type id with the member name only; a method adds the cached
        /// partial id instead, which also covers the signature.
        /// </summary>
        public ulong GetId()
        {
            if (Signature.CallingConvention == CilCallingConvention.Field)
            {
                // We will use a different hash for fields.
                var result = new FNV64(GetReferencedTypeId());
                MemberName.Hash(ref result);
                return result.Value;
            }

            var methodResult = new FNV64(GetReferencedTypeId());
            methodResult.AddToHash(GetPartialMethodId());
            return methodResult.Value;
        }

        public ulong GetPartialMethodId()
        {
            // A cached zero means the value has not been computed, so a hash that itself came out
            // as zero is recomputed on every call.
            var cachedValue = _module.MemberRefTable.MethodPartialIdCache[TableRowIndex];
            if (cachedValue != 0)
                return cachedValue;

            // Every row uses the same seed, so the partial id depends only on the name and the
            // signature, not on the declaring type.
            var result = new FNV64(2166136261U);
            MemberName.Hash(ref result);
            Signature.Hash(ref result);
            // The value is stored per row in the table's cache, so later calls for the same row
            // skip the rehashing.
            _module.MemberRefTable.MethodPartialIdCache[TableRowIndex] = result.Value;
            return result.Value;
        }

        public ulong GetImpactId()
        {
            var cachedValue = _module.MemberRefTable.MemberImpactHashCache[TableRowIndex];
            if (cachedValue != 0)
                return cachedValue;

            // The impact id hashes the name, the generic parameter count and the declaring type,
            // but no other part of the signature. Overloads that differ only in parameter types
            // therefore share an impact id.
            var result = new FNV64(2166136261U);
            MemberName.Hash(ref result);
            result.AddToHash(Signature.GenericParameterCount);

            var referencedType = ReferencedType;
            switch (referencedType.ParentType)
            {
                // A TypeRef parent adds its plain id, and TypeDef and TypeSpec parents add their
                // impact id; any other parent kind adds nothing.
                case CilMemberRefParentType.TypeRef:
                    result.AddToHash(_module.TypeRefTable.GetRowByIndex(referencedType.TableIndex).GetId());
                    break;

                case CilMemberRefParentType.TypeDef:
                    result.AddToHash(_module.TypeDefTable.GetRowByIndex(referencedType.TableIndex).GetImpactId());
                    break;

                case CilMemberRefParentType.TypeSpec:
                    result.AddToHash(_module.TypeSpecTable.GetRowByIndex(referencedType.TableIndex).GetImpactId());
                    break;
            }

            _module.MemberRefTable.MemberImpactHashCache[TableRowIndex] = result.Value;
            return result.Value;
        }

        public bool IsInstanceConstructor
        {
            // Only the name is compared, so a member named .cctor does not match.
            get { return MemberName == ".ctor"; }
        }
    }
}
