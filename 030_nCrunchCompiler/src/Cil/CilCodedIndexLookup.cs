/*
 * Maps each coded index kind to its CilCodedIndexTypeInfo, which lists the tables that tag values
 * select, in order, so tag n names the n-th listed table. The array position must equal the enum
 * value, because LookupCodedIndexInfo indexes the array directly by the cast kind.
 */
using nCrunch.Compiler.Cil.Tables;

namespace nCrunch.Compiler.Cil
{
    /// <summary>
    /// The tables each coded index kind can point at, in tag order (ECMA-335 II.24.2.6), indexed by
    /// CilCodedIndexType.
    /// </summary>
    public static class CilCodedIndexLookup
    {
        /// <summary>
        /// Rows must stay in CilCodedIndexType order, since the kind's value is the array slot;
        /// inserting or reordering a row would hand every later kind the wrong table list. Per
        /// ECMA-335, the low tag bits pick the table by its position in the row and the remaining
        /// bits are the row number: in TypeDefOrRef, three tables take 2 tag bits, so the value
        /// 0x0A is tag 2 (TypeSpec), row 2. HasCustomDebugInformation repeats the 22
        /// HasCustomAttribute tables and appends the five portable PDB tables, 27 in all, which
        /// still fit in 5 tag bits.
        /// </summary>
        private static readonly CilCodedIndexTypeInfo[] _codedIndexInfo =
        {
            new CilCodedIndexTypeInfo(CilCodedIndexType.TypeDefOrRef, CilTableId.TypeDef, CilTableId.TypeRef, CilTableId.TypeSpec),
            new CilCodedIndexTypeInfo(CilCodedIndexType.HasConstant, CilTableId.Field, CilTableId.Param, CilTableId.Property),
            new CilCodedIndexTypeInfo(CilCodedIndexType.HasCustomAttribute,
                CilTableId.MethodDef, CilTableId.Field, CilTableId.TypeRef, CilTableId.TypeDef, CilTableId.Param, CilTableId.InterfaceImpl,
                CilTableId.MemberRef, CilTableId.Module, CilTableId.DeclSecurity, CilTableId.Property, CilTableId.Event, CilTableId.StandAloneSig,
                CilTableId.ModuleRef, CilTableId.TypeSpec, CilTableId.Assembly, CilTableId.AssemblyRef, CilTableId.File, CilTableId.ExportedType,
                CilTableId.ManifestResource, CilTableId.GenericParam, CilTableId.GenericParamConstraint, CilTableId.MethodSpec),
            new CilCodedIndexTypeInfo(CilCodedIndexType.HasFieldMarshal, CilTableId.Field, CilTableId.Param),
            new CilCodedIndexTypeInfo(CilCodedIndexType.HasDeclSecurity, CilTableId.TypeDef, CilTableId.MethodDef, CilTableId.Assembly),
            new CilCodedIndexTypeInfo(CilCodedIndexType.MemberRefParent, CilTableId.TypeDef, CilTableId.TypeRef, CilTableId.ModuleRef, CilTableId.MethodDef, CilTableId.TypeSpec),
            new CilCodedIndexTypeInfo(CilCodedIndexType.HasSemantics, CilTableId.Event, CilTableId.Property),
            new CilCodedIndexTypeInfo(CilCodedIndexType.MethodDefOrRef, CilTableId.MethodDef, CilTableId.MemberRef),
            new CilCodedIndexTypeInfo(CilCodedIndexType.MemberForwarded, CilTableId.Field, CilTableId.MethodDef),
            new CilCodedIndexTypeInfo(CilCodedIndexType.Implementation, CilTableId.File, CilTableId.AssemblyRef, CilTableId.ExportedType),
            // Only two of the five tags are used, but the tag is still 3 bits wide.
            new CilCodedIndexTypeInfo(CilCodedIndexType.CustomAttributeType, 3, CilTableId.MethodDef, CilTableId.MemberRef),
            new CilCodedIndexTypeInfo(CilCodedIndexType.ResolutionScope, CilTableId.Module, CilTableId.ModuleRef, CilTableId.AssemblyRef, CilTableId.TypeRef),
            new CilCodedIndexTypeInfo(CilCodedIndexType.TypeOrMethodDef, CilTableId.TypeDef, CilTableId.MethodDef),
            new CilCodedIndexTypeInfo(CilCodedIndexType.HasCustomDebugInformation,
                CilTableId.MethodDef, CilTableId.Field, CilTableId.TypeRef, CilTableId.TypeDef, CilTableId.Param, CilTableId.InterfaceImpl,
                CilTableId.MemberRef, CilTableId.Module, CilTableId.DeclSecurity, CilTableId.Property, CilTableId.Event, CilTableId.StandAloneSig,
                CilTableId.ModuleRef, CilTableId.TypeSpec, CilTableId.Assembly, CilTableId.AssemblyRef, CilTableId.File, CilTableId.ExportedType,
                CilTableId.ManifestResource, CilTableId.GenericParam, CilTableId.GenericParamConstraint, CilTableId.MethodSpec,
                CilTableId.Document, CilTableId.LocalScope, CilTableId.LocalVariable, CilTableId.LocalConstant, CilTableId.ImportScope)
        };

        /// <summary>
        /// There is no range check, so a value outside the 14 defined kinds, including a negative
        /// cast, throws IndexOutOfRangeException.
        /// </summary>
        public static CilCodedIndexTypeInfo LookupCodedIndexInfo(CilCodedIndexType codedIndexType)
        {
            // The cast relies on the enum values running from 0 to 13 with no gaps, matching the
            // array slots.
            return _codedIndexInfo[(int) codedIndexType];
        }
    }
}
