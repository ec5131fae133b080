/*
 * Provides a value view over one TypeRef row that reads its resolution scope, name and namespace
 * columns from module memory on demand. Most properties branch on the resolution scope. An
 * AssemblyRef scope leads to the module's assembly reference table, and a TypeRef scope marks a
 * nested type and recurses into the enclosing reference. The other scopes mostly fall back to the
 * current module. GetId hashes the name, the namespace and the enclosing type's id, and caches the
 * result in the table's IdHashCache. ResolveDefinition uses that id to look up the matching
 * definition in the target module's TypeDefTable.
 */
using System;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Common;

namespace nCrunch.Compiler.Cil.Types
{
    public struct CilTypeReference
    {
        /// <summary>
        /// Points to the start of this row's bytes; the column offsets below are added to it.
        /// </summary>
        private readonly CilAddress _rowAddress;
        public readonly CilModule Module;
        public readonly uint TableRowIndex;

        public CilTypeReference(CilModule module, CilAddress rowAddress, uint tableRowIndex)
        {
            Module = module;
            _rowAddress = rowAddress;
            TableRowIndex = tableRowIndex;
        }

        /// <summary>
        /// Writes the row's three columns in the order the properties read them: the coded scope,
        /// then the string heap offset of the name, then that of the namespace. Each column is
        /// written as a 32-bit value.
        /// </summary>
        public static void WriteNewRow(CilManipulationBuffer buffer, CilNullTerminatedString typeShortName,
            CilNullTerminatedString typeNamespace, CilResolutionScopeIndex scope, CilManipulationBuffer stringBuffer)
        {
            buffer.WriteUInt32(scope.CodedIndex);
            buffer.WriteUInt32(stringBuffer.WriteString(typeShortName));
            buffer.WriteUInt32(stringBuffer.WriteString(typeNamespace));
        }

        public CilResolutionScopeIndex ResolutionScope
        {
            get { return new CilResolutionScopeIndex(Module.ReadCodedIndex(_rowAddress, CilCodedIndexType.ResolutionScope)); }
        }

        public CilNullTerminatedString Name
        {
            // The name column follows the scope column, so its offset is the coded index size. The
            // namespace column follows that by the string heap index size. For example, with
            // 2-byte indexes the name is at offset 2 and the namespace at offset 4.
            get { return Module.ReadString(_rowAddress + Module.GetCodedIndexSize(CilCodedIndexType.ResolutionScope)); }
        }

        public CilNullTerminatedString Namespace
        {
            get { return Module.ReadString(_rowAddress + Module.GetCodedIndexSize(CilCodedIndexType.ResolutionScope) + Module.StringHeapIndexSize); }
        }

        public string FullName
        {
            get
            {
                var resolutionScope = ResolutionScope;
                // A TypeRef scope means a nested type, so the enclosing type's full name is built
                // recursively and joined with "+", giving for example "Ns.Outer+Inner".
                if (resolutionScope.ScopeType == CilResolutionScopeType.TypeRef)
                    return Module.TypeRefTable.GetRowByIndex(resolutionScope.TableIndex).FullName + "+" + Name;
                // An empty namespace gives the bare name, with no leading dot.
                if (Namespace.GetLengthInBytes() == 0)
                    return Name.ToString();
                return Namespace + "." + Name;
            }
        }

        public CilTypeReference? EnclosingType
        {
            get
            {
                var resolutionScope = ResolutionScope;
                if (resolutionScope.ScopeType != CilResolutionScopeType.TypeRef)
                    return null;

                return Module.TypeRefTable.GetRowByIndex(resolutionScope.TableIndex);
            }
        }

        public string DeclaringAssemblyName
        {
            get
            {
                var resolutionScope = ResolutionScope;
                if (resolutionScope.ScopeType == CilResolutionScopeType.AssemblyRef)
                    return Module.AssemblyRefTable.GetRowByIndex(resolutionScope.TableIndex).ToString();
                if (resolutionScope.ScopeType == CilResolutionScopeType.TypeRef)
                    return Module.TypeRefTable.GetRowByIndex(resolutionScope.TableIndex).DeclaringAssemblyName;
                // Module and ModuleRef scopes, and any other scope, report the current module's
                // assembly name.
                return Module.AssemblyName.ToString();
            }
        }

        public AssemblyIdentity.CilAssemblyReference DeclaringAssemblyReference
        {
            get
            {
                var resolutionScope = ResolutionScope;
                if (resolutionScope.ScopeType == CilResolutionScopeType.AssemblyRef)
                    return Module.AssemblyRefTable.GetRowByIndex(resolutionScope.TableIndex);
                if (resolutionScope.ScopeType == CilResolutionScopeType.TypeRef)
                    return Module.TypeRefTable.GetRowByIndex(resolutionScope.TableIndex).DeclaringAssemblyReference;
                // Only AssemblyRef scopes, directly or through enclosing references, have an
                // assembly reference, so every other scope throws.
                throw new NotSupportedException();
            }
        }

        public CilAssembly DeclaringAssembly
        {
            get
            {
                var resolutionScope = ResolutionScope;
                if (resolutionScope.ScopeType == CilResolutionScopeType.AssemblyRef)
                    return Module.AssemblyRefTable.GetAssemblyModuleByRowIndex(resolutionScope.TableIndex).Assembly;
                if (resolutionScope.ScopeType == CilResolutionScopeType.TypeRef)
                    return Module.TypeRefTable.GetRowByIndex(resolutionScope.TableIndex).DeclaringAssembly;
                return Module.Assembly;
            }
        }

        public string DeclaringAssemblyShortName
        {
            get
            {
                var resolutionScope = ResolutionScope;
                if (resolutionScope.ScopeType == CilResolutionScopeType.AssemblyRef)
                    return Module.AssemblyRefTable.GetShortAssemblyName(resolutionScope.TableIndex);
                if (resolutionScope.ScopeType == CilResolutionScopeType.TypeRef)
                    return Module.TypeRefTable.GetRowByIndex(resolutionScope.TableIndex).DeclaringAssemblyShortName;
                return Module.AssemblyName.Name.ToString();
            }
        }

        private CilModule resolveReferencedModule(CilModule runtimeSystemLibrary)
        {
            var resolutionScope = ResolutionScope;
            if (resolutionScope.ScopeType == CilResolutionScopeType.AssemblyRef)
            {
                // When a runtime system library module is supplied and the scope is the assembly
                // reference marked as the runtime library, the supplied module is used instead of
                // the one the reference names.
                if (runtimeSystemLibrary != null && Module.AssemblyRefTable.RuntimeSystemLibraryTableIndex == resolutionScope.TableIndex)
                    return runtimeSystemLibrary;
                return Module.AssemblyRefTable.GetAssemblyModuleByRowIndex(resolutionScope.TableIndex);
            }

            if (resolutionScope.ScopeType == CilResolutionScopeType.TypeRef)
                return Module.TypeRefTable.GetRowByIndex(resolutionScope.TableIndex).resolveReferencedModule(runtimeSystemLibrary);
            if (resolutionScope.ScopeType == CilResolutionScopeType.ModuleRef)
                return Module.ModuleRefTable.GetModuleByModuleRefTableRowIndex(resolutionScope.TableIndex);
            if (resolutionScope.ScopeType == CilResolutionScopeType.Module)
                return Module;

            // Scope kinds not handled above throw instead of guessing a module.
            throw new NotSupportedException();
        }

        public CilTypeDefinition ResolveDefinition(CilModule runtimeSystemLibrary = null)
        {
            // The target module's TypeDefTable looks up this id and, on a miss, falls back to that
            // module's exported types.
            return resolveReferencedModule(runtimeSystemLibrary).TypeDefTable.GetTypeById(GetId());
        }

        public ulong GetId()
        {
            // A cached value of zero means not yet computed, so a hash that is exactly zero would
            // just be recomputed on each call.
            if (Module.TypeRefTable.IdHashCache[TableRowIndex] != 0)
                return Module.TypeRefTable.IdHashCache[TableRowIndex];

            // Uses the same seed and the same name, namespace, enclosing-id order as
            // CilTypeIdGenerator.GenerateTypeId(enclosingType, typeNamespace, typeName), so the
            // two produce equal ids for equal inputs.
            var hash = new FNV64(2166136261ul);
            Name.Hash(ref hash);
            Namespace.Hash(ref hash);
            var enclosingType = EnclosingType;
            if (enclosingType != null)
                hash.AddToHash(enclosingType.Value.GetId());

            Module.TypeRefTable.IdHashCache[TableRowIndex] = hash.Value;
            return hash.Value;
        }

        public bool IsByRefLike
        {
            // Resolves the definition on every access, without a runtime system library override.
            get { return ResolveDefinition().IsByRefLike; }
        }

        public uint DeclaringAssemblyRefTableIndex
        {
            get
            {
                var resolutionScope = ResolutionScope;
                if (resolutionScope.ScopeType == CilResolutionScopeType.AssemblyRef)
                    return ResolutionScope.TableIndex;
                if(resolutionScope.ScopeType == CilResolutionScopeType.TypeRef)
                    return Module.TypeRefTable.GetRowByIndex(resolutionScope.TableIndex).DeclaringAssemblyRefTableIndex;
                // uint.MaxValue marks scopes that do not lead to an assembly reference row, such
                // as Module and ModuleRef.
                return uint.MaxValue;
            }
        }

        public bool IsReferencingRuntimeSystemLibrary
        {
            // Module and ModuleRef scopes produce the uint.MaxValue marker, so the result depends
            // on whether RuntimeSystemLibraryTableIndex holds that same value.
            get { return DeclaringAssemblyRefTableIndex == Module.AssemblyRefTable.RuntimeSystemLibraryTableIndex; }
        }

        public override string ToString()
        {
            return FullName;
        }

        public bool DescendsFromTypeWithId(ulong typeId)
        {
            // Resolves the definition first, so this throws or fails wherever ResolveDefinition
            // does.
            return ResolveDefinition().DescendsFromTypeWithId(typeId);
        }
    }
}
