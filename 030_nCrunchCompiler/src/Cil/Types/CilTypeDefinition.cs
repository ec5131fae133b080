/*
 * Reads one TypeDef metadata row in place and answers questions about the type it describes.
 * Columns are found at offsets computed from the module's string heap, coded index and table index
 * widths, so nothing is copied out of the image. Fields and methods are the runs of rows between
 * this row's list start and the next row's, properties and events come from the map tables, and
 * nesting, interfaces and generic parameters are looked up in the module's other tables. Type ids
 * are 64-bit hashes of name, namespace and enclosing type, cached per row in the TypeDef table.
 */
using System;
using nCrunch.Common;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.MappedSemantics;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Types
{
    public struct CilTypeDefinition
    {
        public readonly CilModule Module;
        public readonly CilAddress RowAddress;
        /// <summary>
        /// 1-based row number in the TypeDef table; it is the key for the id caches, the nesting
        /// lookups and the metadata token.
        /// </summary>
        public readonly uint TableRowIndex;

        public CilTypeDefinition(CilModule module, CilAddress rowAddress, uint tableRowIndex)
        {
            Module = module;
            RowAddress = rowAddress;
            TableRowIndex = tableRowIndex;
        }

        /// <summary>
        /// Declares the row's byte ranges in column order with the same widths the getters use,
        /// then dumps each method row of the type.
        /// </summary>
        public void DumpAsText(CilTextDumpOperation dumpOperation)
        {
            var recordDump = dumpOperation.DeclareRecord(RowAddress, Module.TableInfo[(int)CilTableId.TypeDef].SizePerRowInBytes, "Type definition for: " + ToString());
            recordDump.DeclareDataRange(4, "Flags");
            recordDump.DeclareDataRange(Module.StringHeapIndexSize, "TypeName: " + Name);
            recordDump.DeclareDataRange(Module.StringHeapIndexSize, "Namespace: " + Namespace);
            recordDump.DeclareDataRange(Module.GetCodedIndexSize(CilCodedIndexType.TypeDefOrRef), "Extends: " + (EnclosingType.HasValue ? EnclosingType.Value.FullName : "(null)"));
            recordDump.DeclareDataRange(Module.GetTableIndexSize(CilTableId.Field), "Fieldlist: Row " + FieldTableIndex + " of Field");
            recordDump.DeclareDataRange(Module.GetTableIndexSize(CilTableId.MethodDef), "Methodlist: Row " + MethodTableIndex + " of Method");
            foreach (var method in Methods)
                method.DumpAsText(dumpOperation);
        }

        /// <summary>
        /// Stores the new coded index in the Extends column of this row, identified by
        /// TypeSchemaBaseTypeColumn.
        /// </summary>
        public void UpdateBaseTypeIndex(CilManipulationOperation manipulationOperation, CilTypeDefOrRefIndex newBaseType)
        {
            manipulationOperation.UpdateTableField(CilTableId.TypeDef, TableRowIndex, TypeSchemaBaseTypeColumn, newBaseType.CodedIndex);            
        }                

        public TypeAttributes Flags
        {
            // Flags is the first column and is 4 bytes wide, hence the read at the row start.
            get { return (TypeAttributes) RowAddress.ReadUInt32(); }
        }

        public CilNullTerminatedString Name
        {
            get { return Module.ReadString(RowAddress + TypeSchemaNameIndex); }
        }

        public CilNullTerminatedString Namespace
        {
            // Namespace follows Name, so it sits one string heap index width further on.
            get { return Module.ReadString(RowAddress + (TypeSchemaNameIndex + Module.StringHeapIndexSize)); }
        }

        public CilTypeDefOrRefIndex BaseTypeIndex
        {
            get
            {
                // Extends follows Namespace; with 2-byte string indexes it starts 4 + 2 + 2 = 8
                // bytes into the row.
                return new CilTypeDefOrRefIndex(Module.ReadCodedIndex(RowAddress + (TypeSchemaNameIndex + Module.StringHeapIndexSize + Module.StringHeapIndexSize), CilCodedIndexType.TypeDefOrRef));
            }
        }

        /// <summary>
        /// Nested types use the enclosing FullName plus '+' and their own name, ignoring their own
        /// namespace; top-level types with an empty namespace give just the name. For example, B
        /// nested in A of namespace N gives N.A+B.
        /// </summary>
        public string FullName
        {
            get
            {
                var enclosing = EnclosingType;
                if (enclosing != null)
                    return enclosing.Value.FullName + "+" + Name;
                if (Namespace.GetLengthInBytes() == 0)
                    return Name.ToString();
                return Namespace + "." + Name;
            }
        }

        private uint FieldTableIndex
        {
            get
            {
                // FieldList follows Extends, whose width is the TypeDefOrRef coded index size.
                var addr = RowAddress + (TypeSchemaNameIndex + Module.StringHeapIndexSize + Module.StringHeapIndexSize + Module.GetCodedIndexSize(CilCodedIndexType.TypeDefOrRef));
                return Module.ReadTableIndex(addr, CilTableId.Field);
            }
        }

        /// <summary>
        /// Byte offset of the MethodList column within a row. For example, 2-byte string indexes,
        /// coded index and field index give 4 + 2 + 2 + 2 + 2 = 12, while 4-byte string indexes
        /// give 16.
        /// </summary>
        public static uint GetMethodIndexOffset(CilModule module)
        {
            const uint flagsLength = 4;
            return flagsLength + module.StringHeapIndexSize + module.StringHeapIndexSize + module.GetCodedIndexSize(CilCodedIndexType.TypeDefOrRef) + module.GetTableIndexSize(CilTableId.Field);
        }

        private uint MethodTableIndex
        {
            get
            {
                return Module.ReadTableIndex(RowAddress + GetMethodIndexOffset(Module), CilTableId.MethodDef);
            }
        }

        /// <summary>
        /// Name's string index starts right after the 4-byte Flags column.
        /// </summary>
        private const uint TypeSchemaNameIndex = 4;
        /// <summary>
        /// Zero-based column number of Extends, counting Flags, Name, Namespace, Extends, as passed
        /// to table updates.
        /// </summary>
        private const int TypeSchemaBaseTypeColumn = 3;

        /// <summary>
        /// Computed once per process for comparison with attribute and interface type ids.
        /// </summary>
        private static ulong _isByRefLikeAttributeId = CilTypeIdGenerator.GenerateTypeId("System.Runtime.CompilerServices.IsByRefLikeAttribute");
        private static ulong _iAsyncStateMachineId = CilTypeIdGenerator.GenerateTypeId("System.Runtime.CompilerServices.IAsyncStateMachine");

        /// <summary>
        /// Returns null when Extends points at row 0, when the base is a TypeRef to System.Object
        /// or System.Attribute, or when a TypeRef cannot be resolved. A generic base given as a
        /// TypeSpec, such as Base&lt;int&gt;, is first reduced to its generic template type, which
        /// is then handled like any other base.
        /// </summary>
        public CilTypeDefinition? ResolveBaseType()
        {
            var baseType = BaseTypeIndex;
            if (baseType.TableIndex == 0)
                return null;

            if (baseType.ScopeType == CilTypeDefOrRefIndexType.TypeSpec)
                baseType = Module.TypeSpecTable.GetRowByIndex(baseType.TableIndex).GetGenericTemplateType();

            switch (baseType.ScopeType)
            {
                case CilTypeDefOrRefIndexType.TypeDef:
                    return Module.TypeDefTable.GetRowByIndex(baseType.TableIndex);

                case CilTypeDefOrRefIndexType.TypeRef:
                        try
                        {
                            var baseTypeRef = Module.TypeRefTable.GetRowByIndex(baseType.TableIndex);
                            // Stopping at these two references ends hierarchy walks here without
                            // resolving them.
                            if (IsSystemObjectOrSystemAttribute(baseTypeRef))
                                return null;
                            else
                                return baseTypeRef.ResolveDefinition();
                        }
                        catch (CilResolutionException)
                        {
                            return null;
                        }

                // Only TypeDef and TypeRef remain possible after the TypeSpec step; anything else
                // throws.
                default:
                    throw new NotSupportedException(baseType.ScopeType.ToString());
            }
        }

        public CilTypeInheritanceEnumerable GetInheritance()
        {
            return new CilTypeInheritanceEnumerable(this);
        }

        public CilCustomAttributeEnumerable CustomAttributes
        {
            get
            {
                // Attributes are keyed by a HasCustomAttribute coded index naming this TypeDef
                // row.
                return new CilCustomAttributeEnumerable(Module, new CilHasCustomAttributeCodedIndex(CilHasCustomAttributeParentType.TypeDef, TableRowIndex));
            }
        }

        public CilInheritingTypeCustomAttributeEnumerable CustomAttributesWithInheritance
        {
            get { return new CilInheritingTypeCustomAttributeEnumerable(Module, new CilHasCustomAttributeCodedIndex(CilHasCustomAttributeParentType.TypeDef, TableRowIndex), this); }
        }

        /// <summary>
        /// An enum here must be sealed and directly extend System.Enum; a base that resolves to
        /// null, including an unresolvable reference, gives false.
        /// </summary>
        public bool IsEnum()
        {
            if (!IsSealed)
                return false;
            var baseType = ResolveBaseType();
            if (baseType == null)
                return false;
            return baseType.Value.GetId() == _systemEnumId;
        }

        /// <summary>
        /// Scans only the attributes declared on this type, returning at the first
        /// IsByRefLikeAttribute.
        /// </summary>
        public bool CalculateIsByRefLike()
        {
            foreach (var attribute in CustomAttributes)
            {
                if (attribute.GetAttributeTypeId() == _isByRefLikeAttributeId)
                    return true;
            }
            return false;
        }

        public bool IsByRefLike
        {
            get
            {
                return Module.TypeDefTable.IsByRefLike(this);
            }
        }

        /// <summary>
        /// Returns the first method in row order with exactly that name, so overloads are not told
        /// apart, and throws CilResolutionFailedException when none match.
        /// </summary>
        public CilMethodDefinition FindMethodWithName(string methodName)
        {
            foreach (var method in Methods)
            {
                if (method.Name == methodName)
                    return method;
            }
            throw new CilResolutionFailedException("Method with name '" + methodName + "' not found in type: " + FullName);
        }

        /// <summary>
        /// Matches on name, on parameter count and on the ToString text of each parameter signature
        /// in order; the first method that passes all three is returned, and a miss throws.
        /// </summary>
        public CilMethodDefinition FindMethodWithNameAndParameters(string methodName, string[] parameterTypeNames)
        {
            foreach (var method in Methods)
            {
                if (method.Name == methodName)
                {
                    if (method.Signature.ParameterCount == parameterTypeNames.Length)
                    {
                        int i = 0;
                        bool matching = true;
                        // i stays in range because the counts were checked equal above.
                        foreach (var param in method.Signature.Parameters)
                        {
                            if (param.ToString() != parameterTypeNames[i])
                            {
                                matching = false;
                                break;
                            }
                            i++;
                        }
                        if (matching)
                            return method;
                    }
                }
            }

            throw new System.Exception("Method with name '" + methodName + "' not found");
        }

        /// <summary>
        /// Looks up this type's run in a Property or Event map table. With no map row the section
        /// starts one past the table's last row, beyond every real row, and with no end the range
        /// is left open up to uint.MaxValue.
        /// </summary>
        private CilTableSection<T, CilModule> enumerateMappedSemantics<T>(CilTableId tableId, CilMapTable mapTable, Func<CilModule, CilAddress, uint, T> rowBuilder)
        {
            var start = mapTable.GetListStartRowIndex(TableRowIndex);
            var end = mapTable.GetListEndRowIndex(TableRowIndex) ?? uint.MaxValue;
            return new CilTableSection<T, CilModule>(Module, Module.TableInfo[(int) tableId], start ?? (Module.TableInfo[(int)tableId].NumberOfRows + 1), end, rowBuilder);
        }

        public CilChainedHashedIndexEnumerable<CilTypeDefinition> NestedTypes
        {
            get
            {
                // The nested class table builds one index for the whole module on first use and
                // reuses it for every type.
                return Module.NestedClassTable.GetNestedTypesForEnclosingType(TableRowIndex);
            }
        }

        public CilTableSection<CilProperty, CilModule> Properties
        {
            get
            {
                return enumerateMappedSemantics(CilTableId.Property, Module.PropertyMapTable, (module, rowAddress, tableRowIndex) => new CilProperty(module, rowAddress, tableRowIndex));
            }
        }

        public CilTableSection<CilEvent, CilModule> Events
        {
            get
            {
                return enumerateMappedSemantics(CilTableId.Event, Module.EventMapTable, (module, rowAddress, tableRowIndex) => new CilEvent(module, rowAddress, tableRowIndex));
            }
        }

        /// <summary>
        /// Methods run from this row's MethodList value up to the next type row's value; the last
        /// type row has no successor and uses uint.MaxValue as an open end. For example, MethodList
        /// 10 here and 14 on the next row gives method rows 10 to 13.
        /// </summary>
        public CilTableSection<CilMethodDefinition, CilModule> Methods
        {
            get
            {
                var typeTable = Module.TypeDefTable;
                var start = MethodTableIndex;
                var nextTypeIndex = TableRowIndex + 1;
                var end = typeTable.IsValidIndex(nextTypeIndex) ? typeTable.GetRowByIndex(nextTypeIndex).MethodTableIndex : uint.MaxValue;
                return new CilTableSection<CilMethodDefinition, CilModule>(Module, Module.TableInfo[(int) CilTableId.MethodDef], start, end, (module, rowAddress, tableRowIndex) => new CilMethodDefinition(module, rowAddress, tableRowIndex));
            }
        }

        /// <summary>
        /// Uses the same run rule as Methods, but over the FieldList column.
        /// </summary>
        public CilTableSection<CilFieldDefinition, CilModule> Fields
        {
            get
            {
                var typeTable = Module.TypeDefTable;
                var start = FieldTableIndex;
                var nextTypeIndex = TableRowIndex + 1;
                var end = typeTable.IsValidIndex(nextTypeIndex) ? typeTable.GetRowByIndex(nextTypeIndex).FieldTableIndex : uint.MaxValue;
                return new CilTableSection<CilFieldDefinition, CilModule>(Module, Module.TableInfo[(int)CilTableId.Field], start, end, (module, rowAddress, tableRowIndex) => new CilFieldDefinition(module, rowAddress, tableRowIndex));
            }
        }

        public CilTypeDefinition? EnclosingType
        {
            get
            {
                // Indexed by TypeDef row; 0 marks a top-level type.
                var enclosingTableIndex = Module.NestedClassTable.EnclosingClassIndexesByNestedClassIndexes[TableRowIndex];
                if (enclosingTableIndex == 0)
                    return null;
                return Module.TypeDefTable.GetRowByIndex(enclosingTableIndex);
            }
        }

        public string DeclaringAssemblyName
        {
            get
            {
                return Module.AssemblyName.FullName;
            }
        }

        public CilMethodsWithInheritanceEnumerable MethodsWithNonRepeatingInheritance {  get { return new CilMethodsWithInheritanceEnumerable(this); } }

        public CilTypeSignature GetUnderlyingTypeForEnum()
        {
            // An enum's single instance field holds its value and its named constants are static
            // fields, so the first non-static field's signature is the underlying type; with none,
            // this throws.
            foreach (var field in Fields)
            {
                if (!field.IsStatic)
                    return field.Signature;
            }

            throw new CilFormatException("Could not resolve underlying type for Enum: " + ToString());
        }        

        public bool IsSystemObject
        {
            get
            {
                // True for any row whose Extends column names row 0, interfaces included.
                return BaseTypeIndex.TableIndex == 0;
            }
        }

        public ulong InterfaceImplementationHash
        {
            get { return Module.InterfaceImplTable.GetInterfaceImplementationHash(TableRowIndex); }
        }

        public CilChainedHashedIndexEnumerable<CilTypeDefOrRefIndex> ImplementedInterfaces
        {
            get { return Module.InterfaceImplTable.GetInterfacesImplementedByType(TableRowIndex); }
        }

        public ulong GenericParameterHash
        {
            get { return Module.GenericParamTable.GetGenericParameterHashTypeDefinition(TableRowIndex); }
        }

        public bool HasGenericParameters
        {
            get { return Module.GenericParamTable.CheckTypeHasGenericParameters(TableRowIndex); }
        }

        public CilChainedHashedIndexEnumerable<CilGenericParam> GenericParameters
        {
            get { return Module.GenericParamTable.GetGenericParametersForTypeDefinition(TableRowIndex); }
        }


        public bool IsValueType
        {
            get
            {
                // Compares only the direct base with the module's SystemValueTypeTableIndex.
                // Inside the runtime system library that base must be a TypeDef of the same
                // module, and elsewhere it must be a TypeRef. Any other base, such as System.Enum,
                // gives false.
                var baseTypeIndex = BaseTypeIndex;
                if (Module.IsRuntimeSystemLibrary)
                {
                    if (baseTypeIndex.ScopeType == CilTypeDefOrRefIndexType.TypeDef)
                        return Module.SystemValueTypeTableIndex == BaseTypeIndex.TableIndex;
                    return false;
                }
                if (baseTypeIndex.ScopeType == CilTypeDefOrRefIndexType.TypeRef)
                    return Module.SystemValueTypeTableIndex == BaseTypeIndex.TableIndex;

                return false;
            }
        }

        private static readonly ulong _systemObjectId = CilTypeIdGenerator.GenerateTypeId("System", "Object");
        private static readonly ulong _systemAttributeId = CilTypeIdGenerator.GenerateTypeId("System", "Attribute");
        private static readonly ulong _systemEnumId = CilTypeIdGenerator.GenerateTypeId("System.Enum");

        /// <summary>
        /// Compared by type id instead of resolving the reference.
        /// </summary>
        private bool IsSystemObjectOrSystemAttribute(CilTypeReference baseTypeRef)
        {
            var id = baseTypeRef.GetId();
            return id == _systemObjectId ||
                   id == _systemAttributeId;
        }

        /// <summary>
        /// Cached per row, where 0 in the cache means not yet computed, so a hash that comes out as
        /// 0 is recomputed on every call. The hash folds in the Name and Namespace bytes and then
        /// the enclosing type's own id, so same-named nested types differ by their outer type.
        /// </summary>
        public ulong GetId()
        {
            var cachedId = Module.TypeDefTable.IdHashCache[TableRowIndex];
            if (cachedId != 0)
                return cachedId;

            var hash = new FNV64(2166136261ul);
            Name.Hash(ref hash);
            Namespace.Hash(ref hash);
            var enclosingType = EnclosingType;
            if (enclosingType != null)
                hash.AddToHash(enclosingType.Value.GetId());
           
            Module.TypeDefTable.IdHashCache[TableRowIndex] = hash.Value;
            return hash.Value;
        }

        /// <summary>
        /// Works like GetId but leaves out the name of compiler-generated types and chains the
        /// enclosing type's impact id, so a generated type keeps its impact id when only its name
        /// changes. It uses a separate cache.
        /// </summary>
        public ulong GetImpactId()
        {
            var cachedId = Module.TypeDefTable.ImpactIdHashCache[TableRowIndex];
            if (cachedId != 0)
                return cachedId;

            var hash = new FNV64(2166136261ul);

            if (!Name.IsCompilerGenerated)
                Name.Hash(ref hash);
            Namespace.Hash(ref hash);
            var enclosingType = EnclosingType;
            if (enclosingType != null)
                hash.AddToHash(enclosingType.Value.GetImpactId());
            
            Module.TypeDefTable.ImpactIdHashCache[TableRowIndex] = hash.Value;
            return hash.Value;
        }

        public CilAssembly DeclaringAssembly { get { return Module.Assembly; } }

        public override string ToString()
        {
            return FullName;
        }
        
        public bool IsPrivate { get { return (Flags & TypeAttributes.VisibilityMask) == TypeAttributes.NotPublic; } }        
        public bool IsPublic { get { return (Flags & TypeAttributes.VisibilityMask) == TypeAttributes.Public; } }
        public bool IsNestedPublic { get { return (Flags & TypeAttributes.VisibilityMask) == TypeAttributes.NestedPublic; } }
        public bool IsAbstract { get { return (Flags & TypeAttributes.Abstract) != 0; } }
        public bool IsSealed { get { return (Flags & TypeAttributes.Sealed) != 0; } }
        /// <summary>
        /// Static classes are marked both abstract and sealed in metadata.
        /// </summary>
        public bool IsStatic { get { return IsAbstract && IsSealed; } }
        public bool IsInterface { get { return (Flags & TypeAttributes.ClassSemanticMask) == TypeAttributes.ClassSemanticMask; } }

        /// <summary>
        /// Checks only attributes declared on this type itself.
        /// </summary>
        public bool ImplementsAttributeWithoutInheritance(ulong attributeTypeId)
        {
            foreach (var attribute in CustomAttributes)
            {
                if (attribute.GetAttributeTypeId() == attributeTypeId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Recognises compiler-generated async state machines: sealed, not public, with a TypeRef
        /// base, a name starting with '&lt;', and an IAsyncStateMachine interface. The cheap flag
        /// and name checks come first, so the interface index is built or searched only for likely
        /// candidates.
        /// </summary>
        public bool IsAsyncStateMachine()
        {
            if (!IsSealed)
                return false;
            if (IsPublic)
                return false;
            var baseType = BaseTypeIndex;
            if (baseType.TableIndex == 0)
                return false;
            if (baseType.ScopeType != CilTypeDefOrRefIndexType.TypeRef)
                return false;
            if (!Name.StartsWith("<"))
                return false;
            foreach (var implementedInterface in ImplementedInterfaces)
            {
                if (implementedInterface.GetReferencedTypeId(Module) == _iAsyncStateMachineId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Equality is by row address alone; the module and row index are not compared.
        /// </summary>
        public bool Equals(CilTypeDefinition other)
        {
            return other.RowAddress == RowAddress;
        }

        public CilMetadataToken AsMetadataToken()
        {
            // TypeDef token whose row part is this 1-based row index.
            return new CilMetadataToken(TokenType.TypeDef, TableRowIndex);
        }

        /// <summary>
        /// Checks this type, then walks ResolveBaseType until it returns null. Because that walk
        /// stops at TypeRefs to System.Object or System.Attribute, asking for those ids through
        /// such a reference returns false unless this type itself has the id.
        /// </summary>
        public bool DescendsFromTypeWithId(ulong typeId)
        {
            if (GetId() == typeId)
                return true;
            var baseType = ResolveBaseType();
            while(baseType.HasValue)
            {
                if (baseType.Value.GetId() == typeId)
                    return true;
                baseType = baseType.Value.ResolveBaseType();
            }
            return false;
        }
    }
}
