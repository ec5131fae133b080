using System;
using System.Security.Cryptography;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil.AssemblyIdentity;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.FileStructure;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil
{
    /// <summary>
    /// An assembly file read whole into memory: its PE and CLI headers, its manifest module and the
    /// symbols found with it. Everything else is read on demand from the file bytes.
    /// </summary>
    public class CilAssembly
    {
        public readonly FilePath FilePath;
        public readonly byte[] RawData;
        public readonly CilPeHeaders PeHeaders;
        public readonly CliHeader CliHeader;
        public readonly CilModule Module;

        private string _sha1Hash;

        private CilAssembly(FilePath filePath, byte[] rawData, CilContext context)
        {
            FilePath = filePath;
            RawData = rawData;
            PeHeaders = new CilPeHeaders(new CilAddress(rawData, 0));
            CliHeader = new CliHeader(PeHeaders.CliHeaderAddress, PeHeaders);

            var metadataRoot = new CilMetadataRoot(CliHeader.MetadataAddress);
            Module = new CilModule(this, metadataRoot, PeHeaders, context, filePath.Directory, CliHeader.EntryPointToken);

            loadSymbols();
        }

        /// <summary>
        /// Throws CilNoHeaderException for a file that is not a .NET assembly.
        /// </summary>
        public static CilAssembly Load(FilePath assemblyFilePath, CilContext context)
        {
            return new CilAssembly(assemblyFilePath, assemblyFilePath.ReadContentAsBinary(), context);
        }

        /// <summary>
        /// Symbols held in the module itself win; otherwise a PDB of the same name beside the
        /// assembly is read as a portable PDB, or failing that as a Windows PDB.
        /// </summary>
        private void loadSymbols()
        {
            if (Module.TryLoadInfusedSymbols())
                return;

            var pdbFile = FilePath.ChangeExtension("pdb");
            if (!pdbFile.Exists())
                return;

            var pdbFileContent = pdbFile.ReadContentAsBinary();
            if (!Module.TryLoadPortableSymbols(pdbFileContent))
                Module.TryLoadLegacySymbols(pdbFileContent);
        }

        public CilAssemblyName Name => Module.AssemblyName;

        public CilTypeDefTable Types => Module.TypeDefTable;

        /// <summary>
        /// A type defined in this assembly, or forwarded by it, by its CilTypeIdGenerator id.
        /// </summary>
        public CilTypeDefinition GetTypeById(ulong typeId)
        {
            return Module.TypeDefTable.GetTypeById(typeId);
        }

        public CilTypeRefTable TypeReferences => Module.TypeRefTable;

        public CilAssemblyRefTable AssemblyReferences => Module.AssemblyRefTable;

        public CilCustomAttributeEnumerable AssemblyCustomAttributes => Module.AssemblyAttributes;

        /// <summary>
        /// Seeds the ids that instrumentation derives from this assembly's methods.
        /// </summary>
        public ulong IdSeed
        {
            get { return Module.IdSeed; }
            set { Module.IdSeed = value; }
        }

        /// <summary>
        /// SHA-1 of the file as loaded, as dash-separated hex pairs.
        /// </summary>
        public string SHA1Hash
        {
            get
            {
                if (_sha1Hash == null)
                {
                    using (var sha1 = SHA1.Create())
                        _sha1Hash = BitConverter.ToString(sha1.ComputeHash(RawData));
                }

                return _sha1Hash;
            }
        }

        /// <summary>
        /// Starts a rewrite of this assembly into the given file; the changes are only written when
        /// the operation is told to.
        /// </summary>
        public CilManipulationOperation BeginManipulation(FilePath targetFilePath)
        {
            return new CilManipulationOperation(this, targetFilePath);
        }

        public override string ToString()
        {
            return FilePath.ToString();
        }
    }
}
