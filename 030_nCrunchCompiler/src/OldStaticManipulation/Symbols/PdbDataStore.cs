/*
 * Holds everything read from a PDB so it can be written back later: raw data streams with their
 * page lists, noise pages by page number, header and substream byte blocks, version numbers and
 * special stream indexes, plus indexed views of names, modules, source files, functions and local
 * variables. Readers fill it through the Load, Add, Store and Set methods, and writers read the
 * same data back through the getters. The collection getters hand out the stored collections
 * themselves, not copies, so a caller's changes show up in the store. Each function is held twice,
 * grouped by stream index and keyed by token, and both views refer to one object, so
 * MapFunctionToken's change is seen through either.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using Mono.Cecil.Mono.Cecil.Cil;
using nCrunch.Common.Containers;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
    public class PdbDataStore : IPdbDataStore
    {
        private IList<StoredName> names = new List<StoredName>();
        private IList<StoredModuleData> moduleData = new List<StoredModuleData>();
        /// <summary>
        /// Functions grouped by stream index in the order AddFunction saw them; a stream's list is
        /// created with its first function.
        /// </summary>
        private IDictionary<ushort, IList<StoredFunction>> functionsByStream = new Dictionary<ushort, IList<StoredFunction>>();
        private IDictionary<ushort, byte[]> moduleStreamTails = new Dictionary<ushort, byte[]>();
        private IDictionary<ushort, IDictionary<string, int>> moduleNameInfo = new Dictionary<ushort, IDictionary<string, int>>();
        private IDictionary<ushort, int[]> streamPages = new Dictionary<ushort, int[]>();
        /// <summary>
        /// Keyed by the token a function had when added; MapFunctionToken changes the function's
        /// token but not this key, so later lookups still go by the old token.
        /// </summary>
        private IDictionary<uint, StoredFunction> storedFunctions = new Dictionary<uint, StoredFunction>();
        private IDictionary<VariableKey, StoredVariable> functionVariables = new Dictionary<VariableKey, StoredVariable>();

        private readonly IList<byte[]> dataStreams = new List<byte[]>();
        private readonly IDictionary<int, byte[]> noisePages = new Dictionary<int, byte[]>();
        /// <summary>
        /// Null until StoreNameIndex runs, so SourceFiles returns null before that call.
        /// </summary>
        private IDictionary<string, PdbSourceFile> sourceFiles;
        /// <summary>
        /// Running counter given to each new StoredVariable; it advances on every AddVariable call,
        /// including ones that replace an entry.
        /// </summary>
        private int variableIndex;
        private ushort gsSymStreamIndex;
        private ushort psSymStreamIndex;
        private ushort symRecStreamIndex;
        private ushort pdbFileVersion;
        private ushort versionLow;
        private ushort versionHigh;
        private ImageDebugDirectory debugHeader;
        private byte[] debugHeaderData;
        private byte[] sectionContributionSubstream;
        private byte[] sectionMapSubstream;
        private byte[] dbiDebugHeader;
        private int freePageMap;
        private byte[] fileInfoSubstream;
        private byte[] tsmSubstream;
        private byte[] ecSubstream;
        private IDictionary<string, string> documentFilePathMap;

        /// <summary>
        /// A stream's index is its position in dataStreams, so streams must be loaded in index
        /// order; the third call, for example, stores its pages under key 2.
        /// </summary>
        public void LoadDataStream(byte[] streamData, int[] pages)
        {
            dataStreams.Add(streamData);
            streamPages[(ushort) (dataStreams.Count - 1)] = pages;
        }

        public void LoadNoisePage(int pageNumber, byte[] pageData)
        {
            // Dictionary.Add throws ArgumentException if the same page number is loaded twice.
            noisePages.Add(pageNumber, pageData);
        }

        public IDictionary<ushort, int[]> PagesByStreamIndex
        {
            get { return streamPages; }
        }

        public ushort PdbFileVersion
        {
            get { return pdbFileVersion; }
            set { pdbFileVersion = value; }
        }

        public ushort PdbFileVersion1
        {
            get { return versionLow; }
            set { versionLow = value; }
        }

        public ushort PdbFileVersion2
        {
            get { return versionHigh; }
            set { versionHigh = value; }
        }

        public ImageDebugDirectory DebugHeader
        {
            get { return debugHeader; }
            set { debugHeader = value; }
        }

        public byte[] DebugHeaderData
        {
            get { return debugHeaderData; }
            set { debugHeaderData = value; }
        }

        public byte[] SectionContributionSubstream
        {
            get { return sectionContributionSubstream; }
            set { sectionContributionSubstream = value; }
        }

        public byte[] SectionMapSubstream
        {
            get { return sectionMapSubstream; }
            set { sectionMapSubstream = value; }
        }

        public byte[] DbiDebugHeader
        {
            get { return dbiDebugHeader; }
            set { dbiDebugHeader = value; }
        }

        public int FreePageMap
        {
            get { return freePageMap; }
            set { freePageMap = value;}
        }

        public byte[] FileInfoSubstream
        {
            get { return fileInfoSubstream; }
            set { fileInfoSubstream = value; }
        }

        public byte[] TSMSubstream
        {
            get { return tsmSubstream; }
            set { tsmSubstream = value; }
        }

        public byte[] ECSubstream
        {
            get { return ecSubstream; }
            set { ecSubstream = value; }
        }

        public IDictionary<string, string> DocumentFilePathMap
        {
            get { return documentFilePathMap; }
            set { documentFilePathMap = value; }
        }

        public IList<StoredName> Names
        {
            get { return names; }
        }

        public void AddName(string name, int positionInBuffer, int positionInMap)
        {
            names.Add(new StoredName(name, positionInBuffer, positionInMap));
        }

        /// <summary>
        /// Rebuilds the source-file map from scratch, dropping earlier entries and any GUIDs set on
        /// them; keys compare case-insensitively in the invariant culture, so two names differing
        /// only in case end up as one entry holding the later value.
        /// </summary>
        public void StoreNameIndex(IDictionary<string, int> nameIndex)
        {
            sourceFiles = new Dictionary<string,PdbSourceFile>(nameIndex.Count, System.StringComparer.InvariantCultureIgnoreCase);

            foreach (var nameMapping in nameIndex)
                sourceFiles[nameMapping.Key] = new PdbSourceFile(nameMapping.Key, nameMapping.Value);
        }

        /// <summary>
        /// The lookup uses the case-insensitive map, so the key's case need not match; a key with
        /// no entry is ignored.
        /// </summary>
        public void SetSourceFileData(string nameIndexKey, System.Guid docTypeGuid, System.Guid languageGuid,
            System.Guid vendorGuid)
        {
            var sourceFile = sourceFiles.TryGet(nameIndexKey);

            if (sourceFile != null)
            {
                sourceFile.DocType = docTypeGuid;
                sourceFile.Language = languageGuid;
                sourceFile.Vendor = vendorGuid;
            }
        }

        public void AddModule(byte[] moduleNameInBytes, string moduleObjectName, ushort streamIndex)
        {
            moduleData.Add(new StoredModuleData(moduleNameInBytes, moduleObjectName, streamIndex));
        }

        public IList<StoredModuleData> GetStoredModules()
        {
            return moduleData;
        }

        /// <summary>
        /// The same StoredFunction goes into the per-stream list and the token map; a second
        /// function with a token already in use is added to its stream list but replaces the first
        /// one in the token map.
        /// </summary>
        public void AddFunction(uint functionToken, ushort streamIndex, uint offset, byte[] functionNameAsBytes, byte[] oemData,
            IList<byte[]> usedNamespaces, ushort moduleId, uint offsetInModuleData)
        {
            var streamFunctions = functionsByStream.TryGet(streamIndex);
            var function = new StoredFunction(functionToken, streamIndex, offset, functionNameAsBytes, oemData,
                usedNamespaces, moduleId, offsetInModuleData);

            if (streamFunctions == null)
                functionsByStream.Add(streamIndex, new List<StoredFunction> { function });
            else
                streamFunctions.Add(function);

            storedFunctions[functionToken] = function;
        }

        public void StoreModuleStreamTail(ushort streamIndex, byte[] tail)
        {
            moduleStreamTails[streamIndex] = tail;
        }

        /// <summary>
        /// The per-stream dictionary is created on first use; adding the same name twice for one
        /// stream throws ArgumentException from Dictionary.Add.
        /// </summary>
        public void AddNameInModule(string name, ushort streamIndex, int sequence)
        {
            var streamInfo = moduleNameInfo.TryGet(streamIndex);

            if (streamInfo == null)
            {
                streamInfo = new Dictionary<string, int>();
                moduleNameInfo.Add(streamIndex, streamInfo);
            }
            streamInfo.Add(name, sequence);
        }

        public void SetPdbFileVersion(ushort version, ushort pdbver, ushort pdbver2)
        {
            PdbFileVersion = version;
            PdbFileVersion1 = pdbver;
            PdbFileVersion2 = pdbver2;
        }

        public void SetStreamIndexes(ushort gsSymStreamIndex, ushort psSymStreamIndex, ushort symRecStreamIndex)
        {
            SetGsSymStreamIndex(gsSymStreamIndex);
            SetPsSymStreamIndex(psSymStreamIndex);
            SetSymRecStreamIndex(symRecStreamIndex);
        }

        /// <summary>
        /// Throws KeyNotFoundException if no function was added under oldToken; because the key
        /// stays the old token, mapping it again just overwrites the previous new token.
        /// </summary>
        public void MapFunctionToken(uint oldToken, uint token)
        {
            storedFunctions[oldToken].FunctionToken = token;
        }

        /// <summary>
        /// A second call with the same name and token replaces the first entry, yet the counter
        /// still advances: two such calls made first leave one entry with index 1, and index 0 is
        /// not kept.
        /// </summary>
        public void AddVariable(uint token, string name, uint slotIndex, ushort flags)
        {
            var key = new VariableKey(name, token);
            functionVariables[key] = new StoredVariable(token, name, slotIndex, flags, variableIndex);
            variableIndex++;
        }

        public StoredVariable GetVariable(string name, uint token)
        {
            return functionVariables.TryGet(new VariableKey(name, token));
        }

        public ushort GsSymStreamIndex
        {
            get { return gsSymStreamIndex; }
        }

        private void SetGsSymStreamIndex(ushort value)
        {
            gsSymStreamIndex = value;
        }

        public ushort PsSymStreamIndex
        {
            get { return psSymStreamIndex; }
        }

        private void SetPsSymStreamIndex(ushort value)
        {
            psSymStreamIndex = value;
        }

        public ushort SymRecStreamIndex
        {
            get { return symRecStreamIndex; }
        }

        private void SetSymRecStreamIndex(ushort value)
        {
            symRecStreamIndex = value;
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException for a stream that never had AddNameInModule
        /// called for it.
        /// </summary>
        public IDictionary<string, int> GetNameSequencesForModule(ushort streamIndex)
        {
            var nameInfo = moduleNameInfo[streamIndex];
            return nameInfo;
        }

        /// <summary>
        /// A stream with no functions gets a new empty array, and adding to that array through
        /// IList throws NotSupportedException; a known stream returns its live list.
        /// </summary>
        public IList<StoredFunction> GetFunctionsByStreamIndex(ushort streamIndex)
        {
            var functions = functionsByStream.TryGet(streamIndex);
            return functions ?? new StoredFunction[0];
        }

        /// <summary>
        /// Deferred query, evaluated afresh on each enumeration over the current groups; the group
        /// order follows dictionary enumeration, not necessarily ascending stream index.
        /// </summary>
        public IEnumerable<StoredFunction> GetAllStoredFunctions()
        {
            return functionsByStream.Values.SelectMany(i => i);
        }

        public IList<byte[]> DataStreams
        {
            get { return dataStreams; }
        }

        public IDictionary<int, byte[]> NoisePagesByPageNumber
        {
            get { return noisePages; }
        }

        public IDictionary<string, PdbSourceFile> SourceFiles
        {
            get
            {
                return sourceFiles;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException if StoreModuleStreamTail was never called for this stream.
        /// </summary>
        public byte[] GetModuleStreamTail(ushort streamIndex)
        {
            var tail = moduleStreamTails[streamIndex];
            return tail;
        }

        /// <summary>
        /// Assembles bytes 20 to 23 of DebugHeaderData little-endian, so bytes 02 00 00 00 give 2;
        /// DebugHeaderData must be set and hold at least 24 bytes. If byte 23 is 0x80 or more the
        /// int goes negative, but the uint cast keeps the same bits.
        /// </summary>
        public uint GetAge()
        {
            var age = (this.DebugHeaderData[23] << 24 | this.DebugHeaderData[22] << 16 | this.DebugHeaderData[21] << 8 | this.DebugHeaderData[20]);
            return (uint) age;
        }
    }
}
