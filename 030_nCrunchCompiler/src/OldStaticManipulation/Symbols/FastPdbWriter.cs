/*
 * Rebuilds a PDB from a PdbDataStore into a master stream. It regenerates the source-file,
 * name-table, module, symbol-record, DBI and info streams, copies every other stored stream
 * unchanged, lays them out as 512-byte pages, then writes the directory. ISymbolWriter's
 * per-method writes do nothing, so WriteSymbolsToStream produces all of the output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols;

public class FastPdbWriter : ISymbolWriter
{
    private readonly ModuleDefinition module;
    private readonly PdbDataStore dataStore;
    private readonly IDataStreamWriter dataStreamWriter;
    private am symbolRecords;
    private h[] functions;
    private Dictionary<uint, MethodDefinition> methodsByToken;
    private PdbBody pdbBody;
    /// <summary>
    /// Holds the stored stream indices that have not been written yet. Whatever remains after
    /// regeneration is copied verbatim.
    /// </summary>
    private HashSet<ushort> pendingStreamIndices;

    public FastPdbWriter(ModuleDefinition module, PdbDataStore dataStore, IDataStreamWriter dataStreamWriter)
    {
        this.dataStreamWriter = dataStreamWriter;
        this.module = module;
        this.dataStore = dataStore;
    }

    public void WriteSymbolsToStream(PdbStream masterPdbStream)
    {
        if (dataStore.DataStreams.Count == 0)
            throw new Exception("Unable to write PDB file because test instrumentation failed");

        var writer = new BinaryPdbWriter(masterPdbStream);
        var fastTableDataStream = new ax(dataStore);
        // li runs twice: once here before any stream is written, and again at the end with the
        // final layout figures.
        fastTableDataStream.li(writer);

        pdbBody = new PdbBody(dataStore.PagesByStreamIndex, dataStore.NoisePagesByPageNumber);

        var directory = WriteDataStreams(masterPdbStream);
        // Registers stream index 4 with a zero value and an empty page array.
        directory.RegisterStream(4, 0, new int[0]);
        directory.Write(writer);
        // The page count is the total length divided by 512, so a 5120-byte stream gives 10.
        fastTableDataStream.li(writer, (int)masterPdbStream.Length / 512, directory.Size, directory.RootPage);
    }

    private PdbDirectory WriteDataStreams(PdbStream b)
    {
        // Every stored index starts out pending; WriteStream and CopyStoredStream each remove the
        // index they emit.
        pendingStreamIndices = new HashSet<ushort>();
        ushort i;
        for (i = 0; i < dataStore.DataStreams.Count; i++)
            pendingStreamIndices.Add(i);

        var pdbDirectory = new PdbDirectory();

        // Must run first, because the module, symbol-record and DBI streams below use functions
        // and symbolRecords. The order matters: name-table entries feed the module streams, and
        // the resulting module infos feed the DBI stream.
        LoadFunctions();

        WriteSourceFileStreams();

        var pdbNameTableEntries = WriteNameTableStream();

        var list = WriteModuleStreams(pdbNameTableEntries);

        WriteSymbolRecordStream();
        WriteDbiStream(list, functions);
        WriteInfoStream();

        // Each copy removes its index, so this loop ends once all stored streams are emitted.
        while (pendingStreamIndices.Count > 0)
            CopyStoredStream(pendingStreamIndices.First());

        var collection = pdbBody.CreatePdbStructure(pdbDirectory);
        WritePages(b, collection);

        return pdbDirectory;
    }

    private void WritePages(PdbStream b, IList<byte[]> i)
    {
        foreach (var bytes in i)
        {
            b.Write(bytes, 0, bytes.Length);
            b.BeginUncomparableSection();

            // Zero-pads each page to 512 bytes inside an uncomparable section. A page longer than
            // 512 gets no padding.
            var num = 512 - bytes.Length;
            for (var j = 0; j < num; j++)
                b.WriteByte(0);

            b.EndUncomparableSection();
        }
    }

    private void LoadFunctions()
    {
        var list = new List<TypeDefinition>();
        CollectTypes(module.Types, list);
            
        var source = list.SelectMany(item => item.Methods);
        // Covers methods of nested types too. ToDictionary throws if two methods share a token.
        methodsByToken = source.ToDictionary(item => item.MetadataToken.ToUInt32());

        functions = dataStore.GetAllStoredFunctions()
            .Select(ToFunction)
            .ToArray();

        var functionTokensByAddress = dataStore.GetAllStoredFunctions()
            .ToDictionary(item => (FunctionAddress)item, item => item.FunctionToken);

        symbolRecords = new am(dataStore.DataStreams[dataStore.SymRecStreamIndex], functionTokensByAddress);
    }

    private void CollectTypes(IList<TypeDefinition> b, IList<TypeDefinition> i)
    {
        foreach (var typeDefinition in b)
        {
            i.Add(typeDefinition);
            if (!typeDefinition.HasNestedTypes)
                continue;

            CollectTypes(typeDefinition.NestedTypes, i);
        }
    }

    private void WriteSymbolRecordStream()
    {
        var symbolRecordStream = new w(symbolRecords);
        WriteStream(symbolRecordStream, dataStore.SymRecStreamIndex);
    }

    private void WriteSourceFileStreams()
    {
        // Files are ordered by FileId and the first three are skipped. The fourth file goes to
        // stream 7, the fifth to 8, and so on.
        ushort streamIndex = 7;
        foreach (var kvp in dataStore.SourceFiles.OrderBy(item => item.Value.FileId).Skip(3))
        {
            WriteStream(new PdbSourceFileData(kvp.Key, kvp.Value.HasEmbeddedChecksum, kvp.Value.EmbeddedChecksum, kvp.Value.OmittedForBinding, kvp.Value.SourceLocationChecksum, kvp.Value.SourceLocationChecksumHashType), streamIndex);
            streamIndex++;
        }
    }

    private void WriteInfoStream()
    {
        var range = new av(dataStore);
        WriteStream(range, 1);
    }

    private IList<PdbNameTableEntry> WriteNameTableStream()
    {
        var nameTableStream = new f(dataStore);
        WriteStream(nameTableStream, 5);
        return nameTableStream.ft();
    }

    private void WriteDbiStream(IList<r> b, IList<h> i)
    {
        var dbiStream = new d(dataStore, b, i);
        WriteStream(dbiStream, 3);
    }

    private IList<r> WriteModuleStreams(IList<PdbNameTableEntry> b)
    {
        var objectFileMappings = new o(functions);

        var storedModules = dataStore.GetStoredModules();

        var list = new List<r>(storedModules.Count);

        foreach (var storedModuleData in storedModules)
        {
            var moduleFunctions = dataStore.GetFunctionsByStreamIndex(storedModuleData.StreamIndex)
                .Select(ToModuleFunction)
                .ToArray();

            r moduleInfo;
            // A stream index of ushort.MaxValue means the module has no stream of its own, so a
            // blank entry is used and nothing is written.
            if (storedModuleData.StreamIndex == ushort.MaxValue)
                moduleInfo = new r();
            else
            {
                var moduleStream = new ak(
                    dataStore,
                    moduleFunctions,
                    symbolRecords,
                    b,
                    objectFileMappings,
                    dataStore.GetModuleStreamTail(storedModuleData.StreamIndex),
                    dataStore.GetNameSequencesForModule(storedModuleData.StreamIndex)
                );

                WriteStream(moduleStream, storedModuleData.StreamIndex);
                moduleInfo = moduleStream.bwn();
            }

            // Only non-null entries, stamped with the index, name and object name, reach the DBI
            // list.
            if (moduleInfo != null)
            {
                moduleInfo.ha(storedModuleData.StreamIndex);
                moduleInfo.ha(storedModuleData.ModuleNameInBytes);
                moduleInfo.ha(storedModuleData.ModuleObjectName);
                list.Add(moduleInfo);
            }
        }

        return list;
    }

    private void WriteStream(IPdbDataStream b, ushort i)
    {
        dataStreamWriter.WriteNewDataToStream(b, dataStore, i, (data, length) =>
        {
            AddStreamToBody(data, length, i);
        });

        // Removing the index keeps the regenerated stream from being copied again later.
        pendingStreamIndices.Remove(i);
    }

    private void CopyStoredStream(ushort b)
    {
        var bytes = dataStore.DataStreams[b];
        AddStreamToBody(bytes, bytes.Length, b);

        pendingStreamIndices.Remove(b);
    }

    private void AddStreamToBody(byte[] b, int i, ushort stream)
    {
        pdbBody.AddStream(stream, b, i);
    }

    public bool GetDebugHeader(out ImageDebugDirectory directory, out byte[] header)
    {
        directory = dataStore.DebugHeader;
        header = dataStore.DebugHeaderData;
        // Always reports success with the header taken unchanged from the store.
        return true;
    }

    public void Dispose()
    {
    }

    public void Write(MethodSymbols symbols)
    {
    }

    public void Write(MethodBody body)
    {
    }

    private h ToFunction(StoredFunction b)
    {
        // Throws if the stored token matches no method in the module.
        return new h(b, methodsByToken[b.FunctionToken]);
    }

    private h ToModuleFunction(StoredFunction b)
    {
        return new h(b, methodsByToken[b.FunctionToken]);
    }
}
