/*
 * Packs and splits a type-def-or-ref coded index: a two-bit tag names the TypeDef, TypeRef or
 * TypeSpec table, and the row sits above it. It also answers questions about the type the index
 * points to. Each query switches on the tag and reads the row from the matching module table.
 * TypeSpec rows are followed through their generic template type, which is queried the same way
 * with the module, and a tag matching none of the three cases throws CilFormatException.
 */
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CodedIndexes 
{
    public struct CilTypeDefOrRefIndex
    {
        public readonly uint CodedIndex;

        public CilTypeDefOrRefIndex(uint codedIndex)
        {
            CodedIndex = codedIndex;
        }


        /// <summary>
        /// Takes the row first and the tag second, unlike the sibling coded index structs. Row 6
        /// lands at bit 2 and up, giving 24 before the tag is ORed in.
        /// </summary>
        public CilTypeDefOrRefIndex(uint tableIndex, CilTypeDefOrRefIndexType scopeType)
        {
            CodedIndex = (tableIndex << 2) | (uint)scopeType;
        }

        public uint TableIndex => CodedIndex >> 2;

        public CilTypeDefOrRefIndexType ScopeType => (CilTypeDefOrRefIndexType) (CodedIndex & 0x03);

        /// <summary>
        /// Only TypeRef rows can answer true; TypeDefs and TypeSpecs always give false here.
        /// </summary>
        public bool IsSystemLibraryTypeReference(CilModule module)
        {
            if (ScopeType != CilTypeDefOrRefIndexType.TypeRef)
            {
                return false;
            }

            return module.TypeRefTable.GetRowByIndex(TableIndex).IsReferencingRuntimeSystemLibrary;
        }

        /// <summary>
        /// A TypeDef or TypeRef row answers from its own IsByRefLike, while a TypeSpec recurses
        /// into its template type.
        /// </summary>
        public bool IsByRefLike(CilModule module)
        {
            switch (ScopeType)
            {
                case CilTypeDefOrRefIndexType.TypeDef:
                    return module.TypeDefTable.GetRowByIndex(TableIndex).IsByRefLike;
                case CilTypeDefOrRefIndexType.TypeRef:
                    return module.TypeRefTable.GetRowByIndex(TableIndex).IsByRefLike;
                case CilTypeDefOrRefIndexType.TypeSpec:
                    return module.TypeSpecTable.GetRowByIndex(TableIndex).GetGenericTemplateType().IsByRefLike(module);
                default:
                    throw new CilFormatException("Unknown type reference");
            }
        }

        /// <summary>
        /// Resolves the namespace from whichever table the tag names; ResolveName below follows the
        /// same three paths.
        /// </summary>
        public CilNullTerminatedString ResolveNamespace(CilModule module)
        {
            switch (ScopeType)
            {
                case CilTypeDefOrRefIndexType.TypeDef:
                    return module.TypeDefTable.GetRowByIndex(TableIndex).Namespace;
                case CilTypeDefOrRefIndexType.TypeRef:
                    return module.TypeRefTable.GetRowByIndex(TableIndex).Namespace;
                case CilTypeDefOrRefIndexType.TypeSpec:
                    return module.TypeSpecTable.GetRowByIndex(TableIndex).GetGenericTemplateType().ResolveNamespace(module);
                default:
                    throw new CilFormatException("Unknown type reference");
            }
        }

        public CilNullTerminatedString ResolveName(CilModule module)
        {
            switch (ScopeType)
            {
                case CilTypeDefOrRefIndexType.TypeDef:
                    return module.TypeDefTable.GetRowByIndex(TableIndex).Name;
                case CilTypeDefOrRefIndexType.TypeRef:
                    return module.TypeRefTable.GetRowByIndex(TableIndex).Name;
                case CilTypeDefOrRefIndexType.TypeSpec:
                    return module.TypeSpecTable.GetRowByIndex(TableIndex).GetGenericTemplateType().ResolveName(module);
                default:
                    throw new CilFormatException("Unknown type reference");
            }
        }


        /// <summary>
        /// Returns a TypeDef row directly, a TypeRef through ResolveDefinition with a null
        /// argument, and a TypeSpec through its template type.
        /// </summary>
        public CilTypeDefinition? TryResolveTypeDefinition(CilModule module)
        {
            switch (ScopeType)
            {
                case CilTypeDefOrRefIndexType.TypeDef:
                    return module.TypeDefTable.GetRowByIndex(TableIndex);
                case CilTypeDefOrRefIndexType.TypeRef:
                    return module.TypeRefTable.GetRowByIndex(TableIndex).ResolveDefinition(null);
                case CilTypeDefOrRefIndexType.TypeSpec:
                    return module.TypeSpecTable.GetRowByIndex(TableIndex).GetGenericTemplateType().TryResolveTypeDefinition(module);
                default:
                    throw new CilFormatException("Unknown type reference");
            }
        }

        /// <summary>
        /// Unlike the other queries, a TypeSpec gives the id of its own row, not that of its
        /// template type.
        /// </summary>
        public ulong GetReferencedTypeId(CilModule Module) 
        {
            switch (ScopeType)
            {
                case CilTypeDefOrRefIndexType.TypeDef:
                    return Module.TypeDefTable.GetRowByIndex(TableIndex).GetId();
                case CilTypeDefOrRefIndexType.TypeRef:
                    return Module.TypeRefTable.GetRowByIndex(TableIndex).GetId();
                case CilTypeDefOrRefIndexType.TypeSpec:
                    return Module.TypeSpecTable.GetRowByIndex(TableIndex).GetId();
                default:
                    throw new CilFormatException("Unknown type reference");
            }
        }

        /// <summary>
        /// Keeps the row number and swaps the coded tag for the matching metadata token table type.
        /// </summary>
        public CilMetadataToken AsMetadataToken()
        {
            switch (ScopeType)
            {
                case CilTypeDefOrRefIndexType.TypeDef:
                    return new CilMetadataToken(TokenType.TypeDef, TableIndex);
                case CilTypeDefOrRefIndexType.TypeRef:
                    return new CilMetadataToken(TokenType.TypeRef, TableIndex);
                case CilTypeDefOrRefIndexType.TypeSpec:
                    return new CilMetadataToken(TokenType.TypeSpec, TableIndex);
                default:
                    throw new CilFormatException("Unknown type reference");
            }
        }

        /// <summary>
        /// Equality compares the whole coded value, so the same row number under different tags is
        /// unequal.
        /// </summary>
        public override bool Equals(object obj) => ((CilTypeDefOrRefIndex)(obj)).CodedIndex == CodedIndex;

        public static bool operator ==(CilTypeDefOrRefIndex first, CilTypeDefOrRefIndex second) => first.CodedIndex == second.CodedIndex;

        public static bool operator !=(CilTypeDefOrRefIndex first, CilTypeDefOrRefIndex second) => first.CodedIndex != second.CodedIndex;
    }
}
