/*
 * Writes new data for one PDB stream, chosen by index, through a caller-supplied callback.
 */
using System;
using Mono.Cecil.Mono.Cecil.Cil;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
    public interface IDataStreamWriter
    {
        void WriteNewDataToStream(IPdbDataStream provider, IPdbDataStore dataStore, ushort streamIndex, Action<byte[], int> writeAction);
    }
}
