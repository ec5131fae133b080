/*
 * Wraps a native symbol writer created through COM and forwards method, scope, local variable,
 * sequence point and custom attribute calls to it. It also keeps a table of document writers keyed
 * by ids the caller chooses. Sequence points take a document writer object, so the caller fetches
 * it from Documents after DefineDocument. Dispose closes the native writer and releases each
 * distinct COM document writer once, even when several ids share it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.SymbolStore;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using nCrunch.Common;
using nCrunch.Compiler.Cil.Symbols.Legacy.Writer;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public class CilLegacySymbolWriter : IDisposable
    {
        private readonly ISymUnmanagedWriter3 _writer;

        /// <summary>
        /// Maps each caller-chosen document id to a native document writer; several ids point at
        /// the same writer when they were defined with the same URL.
        /// </summary>
        public readonly Dictionary<ulong, ISymUnmanagedDocumentWriter> Documents;
        /// <summary>
        /// Holds the first id registered for each URL, so its values name each distinct native
        /// document writer once.
        /// </summary>
        private readonly Dictionary<string, ulong> _documentIdsByUrl;

        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance(
            [In] ref Guid rclsid,
            [In, MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter,
            [In] uint dwClsContext,
            [In] ref Guid riid,
            [Out, MarshalAs(UnmanagedType.Interface)] out object ppv);

        // GUIDs needed for creating the symbol writer:
        private static Guid s_symUnmangedWriter2IID = new Guid("0B97726E-9E6D-4f05-9A26-424022093CAA");
        private static Guid s_symUnmangedWriter3IID = new Guid("12F1E02C-1E05-4B0E-9468-EBC9D1BB040F");
        private static Guid s_CorSymWriter_SxS_ClassID = new Guid("108296c1-281e-11d3-bd22-0000f80849bd");

        public CilLegacySymbolWriter(int expectedDocumentCount)
        {
            object writer;
            // Creates the native writer in-process and requests it through the third-version
            // interface id, which the cast to ISymUnmanagedWriter3 relies on.
            CoCreateInstance(ref s_CorSymWriter_SxS_ClassID, null, 1 /*CLSCTX_INPROC_SERVER*/, ref s_symUnmangedWriter3IID, out writer);

            _writer = (ISymUnmanagedWriter3)writer;
            // Both maps are presized with the expected document count and still grow if more
            // documents arrive.
            Documents = new Dictionary<ulong, ISymUnmanagedDocumentWriter>(expectedDocumentCount);
            _documentIdsByUrl = new Dictionary<string, ulong>(expectedDocumentCount);
        }
        
        public void Dispose()
        {
            _writer.Close();
            Marshal.ReleaseComObject(_writer);

            // Walking the URL map instead of Documents releases each native document once, because
            // ids that alias an earlier writer never appear among this map's values.
            foreach (var id in _documentIdsByUrl.Values)
                Marshal.ReleaseComObject(Documents[id]);
        }

        public void Initialize(string filename)
        {
            // Hands the writer a stub metadata emitter and the output file name, with no stream
            // and the full-build flag set.
            _writer.Initialize(new UnmanagedEmitterStub(), filename, null, true);
        }

        public void SetUserEntryPoint(SymbolToken method)
        {
            _writer.SetUserEntryPoint(method);
        }

        public void OpenMethod(SymbolToken method)
        {
            _writer.OpenMethod(method);
        }

        public void CloseMethod()
        {
            _writer.CloseMethod();
        }

        public void UsingNamespace(string fullName)
        {
            _writer.UsingNamespace(fullName);
        }

        public int OpenScope(int startOffset)
        {
            int result;
            // The native writer returns the new scope's id through an out value, which is passed
            // back to the caller.
            _writer.OpenScope(startOffset, out result);
            return result;
        }

        public void CloseScope(int endOffset)
        {
            _writer.CloseScope(endOffset);
        }

        public unsafe void DefineCustomMetadata(byte[] metadata, uint length)
        {
            // Pinning the array keeps its address fixed while the native writer reads length bytes
            // from it; the bytes are attached to token 0 under the attribute name MD2.
            fixed (byte* dataPtr = metadata)
                _writer.SetSymAttribute(0, "MD2", length, (IntPtr) dataPtr);
        }

        public void DefineSequencePoints(ISymUnmanagedDocumentWriter document, int count, int[] offsets, int[] lines, int[] columns, int[] endLines, int[] endColumns)
        {
            _writer.DefineSequencePoints(document, count, offsets, lines, columns, endLines, endColumns);
        }

        public CilLegacySymbolDebugInfo GetDebugInfo()
        {
            int dataLength;
            ImageDebugDirectory debug;
            // The first call passes a zero-size buffer only to learn the data length; the second
            // call fills a buffer of exactly that size and reads the directory again.
            _writer.GetDebugInfo(out debug, 0, out dataLength, null);
            var info = new byte[dataLength];
            _writer.GetDebugInfo(out debug, dataLength, out dataLength, info);
            return new CilLegacySymbolDebugInfo(debug, info);
        }

        public void DefineLocalVariable2(string name, int attributes, SymbolToken sigToken, SymAddressKind addrKind, int addr1, int addr2, int addr3, int startOffset, int endOffset)
        {
            _writer.DefineLocalVariable2(name, attributes, sigToken, (int)addrKind, addr1, addr2, addr3, startOffset, endOffset);
        }

        public void DefineDocument(ulong id, string url, Guid language, Guid languageVendor, Guid documentType)
        {
            ulong existingDocumentId;
            // Example: defining id 5 and later id 9 with the same URL makes Documents[9] the same
            // writer as Documents[5], with no second native document.
            if (_documentIdsByUrl.TryGetValue(url, out existingDocumentId))
            {
                // This is purely an optimization. The doc writer will work regardless, it just uses more memory.
                Documents[id] = Documents[existingDocumentId];
                return;
            }

            ISymUnmanagedDocumentWriter document;
            _writer.DefineDocument(url, ref language, ref languageVendor, ref documentType, out document);

            Documents[id] = document;
            _documentIdsByUrl[url] = id;
        }
    }
}
