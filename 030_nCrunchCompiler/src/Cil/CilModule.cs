/*
 * Wraps one loaded metadata module. The constructor builds a reader object for each metadata table
 * from the inherited table info, and the rest of the type answers questions about the module from
 * those tables. Assembly identity comes from row 1 of the Assembly table, which also decides
 * whether the module is external and whether it counts as the runtime system library. One of three
 * TryLoad methods attaches debug symbols by setting SymbolsDataSource, and the variable index
 * builder and sequence point handler are created lazily from whatever source is set. Several
 * derived values are computed once and cached.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil.AssemblyIdentity;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.FileStructure;
using nCrunch.Compiler.Cil.MappedSemantics;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Symbols;
using nCrunch.Compiler.Cil.Symbols.Legacy;
using nCrunch.Compiler.Cil.Symbols.Portable;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil
{
    public class CilModule : CilHeapContainer
    {
        private ICilSequencePointHandler _sequencePointHandler;
        private ICilVariableIndexBuilder _variableIndexBuilder;
        /// <summary>
        /// Metadata token of the entry point; it is read only by TryLoadLegacySymbols, which passes
        /// it to the legacy symbol reader.
        /// </summary>
        private readonly uint _entryPointToken;
        /// <summary>
        /// Nullable so that a computed 0 (no TypeRef to System.ValueType) is cached too and the
        /// lookup runs only once.
        /// </summary>
        private uint? _systemValueTypeTableIndex;
        private ulong? _identityHash;

        public ulong IdSeed = 0;

        /// <summary>
        /// Set by whichever TryLoad...Symbols call last succeeds and null until then. While it is
        /// null, VariableIndexBuilder and SequencePointHandler return null.
        /// </summary>
        public ICilSymbolsDataSource SymbolsDataSource;
        public readonly DirectoryPath WorkingDirectory;
        public readonly bool IsRuntimeSystemLibrary;
        public readonly bool IsDotNetV2Metadata;
        public readonly CilAssembly Assembly;
        public readonly CilSignatureTable SignatureTable;
        public readonly CilTypeSpecTable TypeSpecTable;
        public readonly CilModuleTable ModuleTable;
        public readonly CilTypeRefTable TypeRefTable;
        public readonly CilTypeDefTable TypeDefTable;
        public readonly CilMemberRefTable MemberRefTable;
        public readonly CilMethodDefTable MethodDefTable;
        public readonly CilPropertyTable PropertyTable;
        public readonly CilEventTable EventTable;
        public readonly CilMapTable PropertyMapTable;
        public readonly CilMapTable EventMapTable;
        public readonly CilNestedClassTable NestedClassTable;
        public readonly CilAssemblyTable AssemblyTable;
        public readonly CilAssemblyRefTable AssemblyRefTable;
        public readonly CilCustomAttributeTable CustomAttributeTable;
        public readonly CilModuleRefTable ModuleRefTable;
        public readonly CilExportedTypeTable ExportedTypeTable;
        public readonly CilFileTable FileTable;
        public readonly CilFieldTable FieldTable;
        public readonly CilFieldRvaTable FieldRvaTable;
        public readonly CilInterfaceImplTable InterfaceImplTable;
        public readonly CilGenericParamTable GenericParamTable;
        public readonly CilParamTable ParamTable;
        public readonly CilManifestResourceTable ManifestResourceTable;
        public readonly CilConstantTable ConstantTable;
        public readonly CilMethodSemanticsTable MethodSemanticsTable;
        public readonly CilGenericParamConstraintTable GenericParamConstraintTable;
        public readonly CilMethodSpecTable MethodSpecTable;
        public readonly CilContext Context;
        public readonly CilPeHeaders PeHeaders;

        public CilModule(CilAssembly assembly, CilMetadataRoot metadataRoot, CilPeHeaders peHeaders, CilContext context, DirectoryPath workingDirectory, uint entryPointToken)
            : base(metadataRoot, null)
        {
            Assembly = assembly;
            MetadataRoot = metadataRoot;
            PeHeaders = peHeaders;
            WorkingDirectory = workingDirectory;
            Context = context;

            // Each table wraps this module and the matching entry of the inherited TableInfo
            // array, indexed by CilTableId. A wrapper is created for every table, including tables
            // with no rows.
            TypeDefTable = new CilTypeDefTable(this, TableInfo[(int)CilTableId.TypeDef]);
            TypeRefTable = new CilTypeRefTable(this, TableInfo[(int)CilTableId.TypeRef]);
            MemberRefTable = new CilMemberRefTable(this, TableInfo[(int)CilTableId.MemberRef]);
            MethodDefTable = new CilMethodDefTable(this, TableInfo[(int)CilTableId.MethodDef]);
            NestedClassTable = new CilNestedClassTable(this, TableInfo[(int)CilTableId.NestedClass]);
            AssemblyTable = new CilAssemblyTable(this, TableInfo[(int)CilTableId.Assembly]);
            AssemblyRefTable = new CilAssemblyRefTable(this, TableInfo[(int)CilTableId.AssemblyRef]);
            SignatureTable = new CilSignatureTable(this, TableInfo[(int)CilTableId.StandAloneSig]);
            TypeSpecTable = new CilTypeSpecTable(this, TableInfo[(int)CilTableId.TypeSpec]);
            CustomAttributeTable = new CilCustomAttributeTable(this, TableInfo[(int)CilTableId.CustomAttribute]);
            ModuleRefTable = new CilModuleRefTable(this, TableInfo[(int)CilTableId.ModuleRef]);
            ExportedTypeTable = new CilExportedTypeTable(this, TableInfo[(int)CilTableId.ExportedType]);
            FileTable = new CilFileTable(this, TableInfo[(int)CilTableId.File]);
            FieldRvaTable = new CilFieldRvaTable(this, TableInfo[(int)CilTableId.FieldRVA]);
            FieldTable = new CilFieldTable(this, TableInfo[(int)CilTableId.Field]);
            InterfaceImplTable = new CilInterfaceImplTable(this, TableInfo[(int)CilTableId.InterfaceImpl]);
            GenericParamTable = new CilGenericParamTable(this, TableInfo[(int)CilTableId.GenericParam]);
            GenericParamConstraintTable = new CilGenericParamConstraintTable(this, TableInfo[(int)CilTableId.GenericParamConstraint]);
            ParamTable = new CilParamTable(this, TableInfo[(int)CilTableId.Param]);
            ManifestResourceTable = new CilManifestResourceTable(this, TableInfo[(int)CilTableId.ManifestResource]);
            ConstantTable = new CilConstantTable(this, TableInfo[(int)CilTableId.Constant]);
            MethodSemanticsTable = new CilMethodSemanticsTable(this, TableInfo[(int)CilTableId.MethodSemantics]);
            MethodSpecTable = new CilMethodSpecTable(this, TableInfo[(int)CilTableId.MethodSpec]);
            PropertyTable = new CilPropertyTable(this, TableInfo[(int)CilTableId.Property]);
            PropertyMapTable = new CilMapTable(this, TableInfo[(int)CilTableId.PropertyMap]);
            EventTable = new CilEventTable(this, TableInfo[(int)CilTableId.Event]);
            EventMapTable = new CilMapTable(this, TableInfo[(int)CilTableId.EventMap]);

            _entryPointToken = entryPointToken;

            // Checks only the prefix of the metadata version string, so "v2.0.50727" gives true
            // and "v4.0.30319" gives false.
            IsDotNetV2Metadata = MetadataRoot.Version.ToString().StartsWith("v2.");

            // AssemblyName reads row 1 of the Assembly table, so it is read only when that table
            // has rows. External modules keep IsRuntimeSystemLibrary false.
            if (!IsExternalModule)
            {
                var assemblyName = AssemblyName.Name.ToString();

                // The comparison is exact and case-sensitive. Any of these three names makes
                // SystemValueTypeTableIndex search this module's own TypeDef table.
                if (assemblyName == "mscorlib" || assemblyName == "System.Runtime" || assemblyName == "netstandard")
                    IsRuntimeSystemLibrary = true;
            }
        }

        /// <summary>
        /// Looks for symbols embedded in this module's own metadata. If the MethodDebugInformation
        /// table is present, the same metadata root is read as a portable symbols module. Otherwise
        /// the method returns false and leaves SymbolsDataSource unchanged.
        /// </summary>
        public bool TryLoadInfusedSymbols()
        {
            if (TableInfo[(int)CilTableId.MethodDebugInformation].TableExists)
            {
                var portableModule = new CilPortableSymbolsModule(MetadataRoot, this);
                SymbolsDataSource = new CilInfusedSymbolsDataSource(portableModule);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the base container's output first, then each type definition and member reference
        /// row, then the remaining tables in a fixed order that sets the layout of the dump.
        /// </summary>
        public override void DumpAsText(CilTextDumpOperation dumpOperation)
        {
            base.DumpAsText(dumpOperation);

            foreach (var typeDef in TypeDefTable)
                typeDef.DumpAsText(dumpOperation);

            foreach (var memberRef in MemberRefTable)
                memberRef.DumpAsText(dumpOperation);

            AssemblyTable.DumpAsText(dumpOperation);
            FieldTable.DumpAsText(dumpOperation);
            ConstantTable.DumpAsText(dumpOperation);
            CustomAttributeTable.DumpAsText(dumpOperation);
            ManifestResourceTable.DumpAsText(dumpOperation);
            FieldRvaTable.DumpAsText(dumpOperation);
            TypeSpecTable.DumpAsText(dumpOperation);
        }

        /// <summary>
        /// Accepts the bytes only when they begin with the signature that isPortablePdb checks. On
        /// false, SymbolsDataSource keeps its previous value, so another loader can still be tried.
        /// </summary>
        public bool TryLoadPortableSymbols(byte[] pdbFileContent)
        {
            if (isPortablePdb(pdbFileContent))
            {
                SymbolsDataSource = new CilPortableSymbolsDataSource(pdbFileContent, this);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hash of the assembly full name, computed on the first read and then cached. Modules
        /// whose assemblies have the same full name get the same value.
        /// </summary>
        public ulong IdentityHash
        {
            get
            {
                if (!_identityHash.HasValue)
                {
                    var hash = new FNV64(2166136261ul);
                    hash.AddToHash(AssemblyName.FullName);
                    _identityHash = hash.Value;
                }

                return _identityHash.Value;
            }
        }

        /// <summary>
        /// The legacy reader is built from the PDB bytes and the entry point token. It is kept only
        /// if it reports itself valid; otherwise SymbolsDataSource is left as it was.
        /// </summary>
        public bool TryLoadLegacySymbols(byte[] pdbFileContent)
        {
            var symbolsFoundInModule = new CilLegacySymbolsDataSource(pdbFileContent, _entryPointToken);

            if (symbolsFoundInModule.IsValid)
            {
                SymbolsDataSource = symbolsFoundInModule;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires more than four bytes, then compares the first four, read as an Int32, with a
        /// fixed signature value. A shorter array returns false before anything is read.
        /// </summary>
        private static bool isPortablePdb(byte[] pdbFileContent)
        {
            return pdbFileContent.Length > 4 &&
                   BitConverter.ToInt32(pdbFileContent, 0) == 0x424A5342;
        }

        /// <summary>
        /// Enumerates custom attributes whose parent is row 1 of the Assembly table, the same row
        /// AssemblyName reads. A new enumerable is built on every read.
        /// </summary>
        public CilCustomAttributeEnumerable AssemblyAttributes
        {
            get
            {
                return new CilCustomAttributeEnumerable(this,
                    new CilHasCustomAttributeCodedIndex(CilHasCustomAttributeParentType.Assembly, 1));
            }
        }

        /// <summary>
        /// Row index of System.ValueType. When this module is the runtime system library it comes
        /// from the module's own TypeDef table; otherwise it comes from the TypeRef table. A module
        /// with no TypeRef to System.ValueType gets 0, which is outside the 1-based row range, so 0
        /// means the type is not referenced.
        /// </summary>
        public uint SystemValueTypeTableIndex
        {
            get
            {
                if (!_systemValueTypeTableIndex.HasValue)
                {
                    if (IsRuntimeSystemLibrary)
                    {
                        _systemValueTypeTableIndex =
                            TypeDefTable.GetTypeById(CilTypeIdGenerator.GenerateTypeId("System", "ValueType"))
                                .TableRowIndex;
                    }
                    else
                    {
                        _systemValueTypeTableIndex =
                            TypeRefTable.GetTypeReferenceById(CilTypeIdGenerator.GenerateTypeId("System", "ValueType"))?
                                .TableRowIndex ?? 0;
                    }
                }

                return _systemValueTypeTableIndex.Value;
            }
        }

        /// <summary>
        /// If the name has no assembly part, the type is looked up in this module's TypeDef table.
        /// Otherwise the assembly full name becomes an id, AssemblyRefTable maps the id's hash to
        /// the referenced module, and the lookup runs in that module's TypeDef table instead.
        /// </summary>
        public CilTypeDefinition ResolveTypeByAssemblyQualifiedName(CilQualifiedTypeName qualifiedTypeName)
        {
            var assemblyName = qualifiedTypeName.ParseAssemblyFullName();

            if (assemblyName.LengthInBytes == 0)
                return resolveTypeByFullTypeName(qualifiedTypeName);

            var assemblyId = new CilAssemblyId(assemblyName);
            var assemblyModule = AssemblyRefTable.ResolveAssemblyModuleUsingAssemblyId(assemblyId.GetHash());
            return assemblyModule.resolveTypeByFullTypeName(qualifiedTypeName);
        }

        /// <summary>
        /// ResolveTypeByAssemblyQualifiedName calls this on another module's instance, which C#
        /// allows because private access applies per class, not per object.
        /// </summary>
        private CilTypeDefinition resolveTypeByFullTypeName(CilQualifiedTypeName qualifiedTypeName)
        {
            return TypeDefTable.GetTypeById(qualifiedTypeName.GetId());
        }

        public bool IsExternalModule => AssemblyTable.TableInfo.NumberOfRows == 0;

        public CilAssemblyName AssemblyName => AssemblyTable.GetRowByIndex(1);

        /// <summary>
        /// Follows the AssemblyRef row that AssemblyRefTable marks as the runtime system library to
        /// its loaded module and returns that module's assembly.
        /// </summary>
        public CilAssembly ResolveApplicableRuntimeSystemLibrary()
        {
            return AssemblyRefTable.GetAssemblyModuleByRowIndex(AssemblyRefTable.RuntimeSystemLibraryTableIndex).Assembly;
        }

        /// <summary>
        /// Created on the first read from the current SymbolsDataSource and then kept. A null
        /// source yields null, and creation is retried on the next read. A builder that already
        /// exists is not replaced if SymbolsDataSource changes later.
        /// </summary>
        public ICilVariableIndexBuilder VariableIndexBuilder
        {
            get
            {
                if (_variableIndexBuilder == null)
                    _variableIndexBuilder = SymbolsDataSource?.CreateVariableIndexBuilder();

                return _variableIndexBuilder;
            }
        }

        /// <summary>
        /// Uses the same lazy creation as VariableIndexBuilder, so symbols must be loaded before
        /// the first read for a handler to be created.
        /// </summary>
        public ICilSequencePointHandler SequencePointHandler
        {
            get
            {
                if (_sequencePointHandler == null)
                    _sequencePointHandler = SymbolsDataSource?.CreateSequencePointHandler();

                return _sequencePointHandler;
            }
        }
    }
}
