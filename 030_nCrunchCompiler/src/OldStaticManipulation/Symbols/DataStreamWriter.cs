/*
 * Renders one provider's data into a fresh in-memory PdbStream and passes the buffer and its
 * length to the callback. The store and index arguments go unused here.
 */
using System;
using Mono.Cecil.Mono.Cecil.Cil;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols;

public class DataStreamWriter : IDataStreamWriter
{
    public void WriteNewDataToStream(IPdbDataStream provider, IPdbDataStore dataStore, ushort streamIndex, Action<byte[], int> writeAction)
    {
        var stream = new PdbStream();
        using var writer = new BinaryPdbWriter(stream);

        provider.WriteData(writer);
        // The length marks how many bytes of the returned buffer are valid data.
        writeAction(stream.GetBuffer(), (int)stream.Length);
    }
}
