/*
 * Declares the reader for a module's symbol documents and method sequence points. It gives
 * document names in bulk or by id, and the first relevant sequence point of a method body at one
 * MethodDef row.
 */
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Methods;

namespace nCrunch.Compiler.Cil.Symbols
{
    public interface ICilSequencePointHandler
    {
        string[] GetAllDocumentNames();
        Dictionary<ulong, string> GetAllDocuments();
        CilSequencePoint? GetFirstRelevantSequencePoint(CilMethodBody methodBody, uint methodTableRowIndex);
        string ReadDocumentName(ulong documentId);
    }
}
