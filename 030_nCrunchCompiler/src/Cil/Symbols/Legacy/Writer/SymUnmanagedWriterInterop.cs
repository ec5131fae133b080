/*
 * Declares the COM surface through which a Windows PDB is written. The writer is initialized with
 * the PDB's file name or stream and an emitter object, which is an instance of
 * UnmanagedEmitterStub. DefineDocument then hands back one document writer per source file.
 * Per-method data (sequence points, scopes, locals) is defined between OpenMethod and CloseMethod,
 * keyed by the method's token. GetDebugInfo fills ImageDebugDirectory plus the bytes the module's
 * debug directory must carry, and Close finishes the file.
 */
using System;
using System.Diagnostics.SymbolStore;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace nCrunch.Compiler.Cil.Symbols.Legacy.Writer
{
    // Declarations of the Windows PDB writer's COM interfaces (corsym.idl) as CilLegacySymbolWriter
    // calls them. COM interop lays the vtable out in declaration order, so every method of the
    // interface chain ISymUnmanagedWriter, ISymUnmanagedWriter2, ISymUnmanagedWriter3 is listed in
    // order, called or not.

    /// <summary>
    /// IMAGE_DEBUG_DIRECTORY as the symbol writer fills it in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ImageDebugDirectory
    {
        /// <summary>
        /// Sequential layout maps these fields one to one onto the native structure:
        /// 4+4+2+2+4+4+4+4 = 28 bytes. Reordering or resizing a field would shift everything
        /// GetDebugInfo writes after it.
        /// </summary>
        public int Characteristics;
        public int TimeDateStamp;
        public short MajorVersion;
        public short MinorVersion;
        public int Type;
        public int SizeOfData;
        public int AddressOfRawData;
        public int PointerToRawData;
    }

    /// <summary>
    /// The Guid is the interface id COM is queried for, so it must match the native interface
    /// exactly. An instance comes back from DefineDocument and is passed to DefineSequencePoints
    /// and SetMethodSourceRange to say which file the lines belong to.
    /// </summary>
    [ComImport, Guid("B01FAFEB-C450-3A4D-BEEC-B4CEEC01E006"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISymUnmanagedDocumentWriter
    {
        /// <summary>
        /// SizeParamIndex names the parameter holding the array's element count (sourceSize here,
        /// checkSumSize below), so the count and the array must agree.
        /// </summary>
        void SetSource(uint sourceSize, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] byte[] source);
        void SetCheckSum(Guid algorithmId, uint checkSumSize, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] checkSum);
    }

    /// <summary>
    /// Only this one interface is declared, so the base interfaces' methods sit inline in it and
    /// are reached through the same vtable slots.
    /// </summary>
    [ComImport, Guid("12F1E02C-1E05-4B0E-9468-EBC9D1BB040F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISymUnmanagedWriter3
    {
        void DefineDocument([MarshalAs(UnmanagedType.LPWStr)] string url, ref Guid language, ref Guid languageVendor, ref Guid documentType, [MarshalAs(UnmanagedType.Interface)] out ISymUnmanagedDocumentWriter writer);
        void SetUserEntryPoint(SymbolToken method);
        /// <summary>
        /// Everything defined between OpenMethod and the matching CloseMethod is attached to this
        /// method token, so the calls must pair up and must not nest.
        /// </summary>
        void OpenMethod(SymbolToken method);
        void CloseMethod();
        /// <summary>
        /// Scopes nest: OpenScope returns an id usable with SetScopeRange, and CloseScope ends the
        /// innermost open scope at the given IL offset.
        /// </summary>
        void OpenScope(int startOffset, out int scopeId);
        void CloseScope(int endOffset);
        void SetScopeRange(int scopeId, int startOffset, int endOffset);
        void DefineLocalVariable([MarshalAs(UnmanagedType.LPWStr)] string name, int attributes, int signatureSize, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] signature, int addressKind, int address1, int address2, int address3, int startOffset, int endOffset);
        void DefineParameter([MarshalAs(UnmanagedType.LPWStr)] string name, int attributes, int sequence, int addressKind, int address1, int address2, int address3);
        void DefineField(SymbolToken parent, [MarshalAs(UnmanagedType.LPWStr)] string name, int attributes, int signatureSize, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] signature, int addressKind, int address1, int address2, int address3);
        void DefineGlobalVariable([MarshalAs(UnmanagedType.LPWStr)] string name, int attributes, int signatureSize, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] signature, int addressKind, int address1, int address2, int address3);
        void Close();
        void SetSymAttribute(uint parent, [MarshalAs(UnmanagedType.LPWStr)] string name, uint dataSize, IntPtr data);
        void OpenNamespace([MarshalAs(UnmanagedType.LPWStr)] string name);
        void CloseNamespace();
        void UsingNamespace([MarshalAs(UnmanagedType.LPWStr)] string fullName);
        void SetMethodSourceRange(ISymUnmanagedDocumentWriter startDocument, int startLine, int startColumn, ISymUnmanagedDocumentWriter endDocument, int endLine, int endColumn);
        /// <summary>
        /// Must come before any other call on the writer.
        /// </summary>
        void Initialize([MarshalAs(UnmanagedType.IUnknown)] object emitter, [MarshalAs(UnmanagedType.LPWStr)] string fileName, IStream stream, bool fullBuild);
        /// <summary>
        /// The buffer size is usually learned first by passing dataSize 0 and reading
        /// dataSizeNeeded, then a second call passes a buffer of that length.
        /// </summary>
        void GetDebugInfo(out ImageDebugDirectory debugDirectory, int dataSize, out int dataSizeNeeded, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] data);
        /// <summary>
        /// The five arrays are parallel and each holds count elements (SizeParamIndex = 1). Entry i
        /// pairs IL offset offsets[i] in the open method with a line and column span in the given
        /// document.
        /// </summary>
        void DefineSequencePoints(ISymUnmanagedDocumentWriter document, int count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] offsets, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] lines, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] columns, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] endLines, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] endColumns);
        void RemapToken(SymbolToken oldToken, SymbolToken newToken);
        void Initialize2([MarshalAs(UnmanagedType.IUnknown)] object emitter, [MarshalAs(UnmanagedType.LPWStr)] string tempFileName, IStream stream, bool fullBuild, [MarshalAs(UnmanagedType.LPWStr)] string finalFileName);
        void DefineConstant([MarshalAs(UnmanagedType.LPWStr)] string name, object value, int signatureSize, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] signature);
        void Abort();

        /// <summary>
        /// The methods added by ISymUnmanagedWriter2 start here and must stay after Abort, the last
        /// slot of ISymUnmanagedWriter.
        /// </summary>
        void DefineLocalVariable2([MarshalAs(UnmanagedType.LPWStr)] string name, int attributes, SymbolToken signatureToken, int addressKind, int address1, int address2, int address3, int startOffset, int endOffset);
        void DefineGlobalVariable2([MarshalAs(UnmanagedType.LPWStr)] string name, int attributes, SymbolToken signatureToken, int addressKind, int address1, int address2, int address3);
        void DefineConstant2([MarshalAs(UnmanagedType.LPWStr)] string name, object value, SymbolToken signatureToken);

        /// <summary>
        /// The methods added by ISymUnmanagedWriter3 follow; Commit flushes what has been written
        /// without closing the writer.
        /// </summary>
        void OpenMethod2(SymbolToken method, int sectionIndex, int offset);
        void Commit();
    }

    /// <summary>
    /// The emitter handed to the symbol writer's Initialize. The rewritten module's tokens are
    /// written into the PDB as they are, so the writer is given no metadata to read through it.
    /// </summary>
    [ComVisible(true)]
    public class UnmanagedEmitterStub
    {
    }
}
