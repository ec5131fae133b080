/*
 * Declares writing new data for one indexed PDB stream, from a provider and data store, through a
 * caller-supplied byte callback.
 */
using System;
using Mono.Cecil.Mono.Cecil.Cil;

namespace nCrunch.Compiler.StaticManipulation.Symbols
{
    public interface IDataStreamWriter
    {
        void WriteNewDataToStream(IPdbDataStream provider, IPdbDataStore dataStore, ushort streamIndex,
                                  Action<byte[], int> writeAction);
    }
}
