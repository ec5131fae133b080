/*
 * Writes one module's symbol data for a list of functions: function symbol records first, then
 * line-number blocks and a file-checksum block, then caller-supplied trailing bytes. The
 * constructor sets each function's FilePath from the document of its first instruction that has a
 * sequence point. WriteData then builds a ModuleNameTable from those paths, so that line blocks
 * can refer to files by a local index. Sizes and end offsets that are not known until later bytes
 * exist are written as placeholders and patched afterwards through GotoPlaceholder and
 * RestorePosition. ModuleInfo sizes and LengthOfSymbols are filled in only by WriteData.
 */
using System.Collections.Generic;
using System.Diagnostics.SymbolStore;
using System.Linq;
using Mono.Cecil.Cil;

namespace nCrunch.Compiler.StaticManipulation.Symbols.DataStreams
{
    internal class ModuleDataStream : IPdbDataStream
    {
        /// <summary>
        /// Set by writeFunctionHeader and patched by writeFunctions for the function being written.
        /// Each function overwrites it, so the two calls must stay paired within one loop pass.
        /// </summary>
        private int _dataEndPlaceholder;

        private ModuleNameTable _nameTable;

        private IList<PdbNameTableEntry> _allNameTableEntries;
        private ModuleFunction[] _functions;
        private readonly FunctionTable _functionTable;
        private FunctionOffsetAllocator _offsetAllocator;
        private byte[] _tailData;
        private IDictionary<string, int> _nameSequences;
        private PdbDataStore _dataStore;

        public ModuleDataStream(PdbDataStore dataStore, ModuleFunction[] functions, FunctionTable functionTable, IList<PdbNameTableEntry> nameTableEntries, FunctionOffsetAllocator offsetAllocator, byte[] tailData, IDictionary<string, int> nameSequences)
        {
            _dataStore = dataStore;
            _nameSequences = nameSequences;
            _tailData = tailData;
            _offsetAllocator = offsetAllocator;
            _functions = functions;
            _functionTable = functionTable;
            _allNameTableEntries = nameTableEntries;

            ModuleInfo = new PdbModuleInfo();

            // A function with no body, or with no sequence points, keeps whatever FilePath it
            // already had. When that is null, the function gets no line block and requires no
            // name-table entry.
            foreach (var f in functions)
            {
                if (f.Definition.Body != null)
                {
                    var firstInstructionWithSequencePoint = f.Definition.Body.Instructions.FirstOrDefault(i => i.SequencePoint != null);
                    if (firstInstructionWithSequencePoint != null)
                        f.FilePath = firstInstructionWithSequencePoint.SequencePoint.Document.Url;
                }
            }
        }

        /// <summary>
        /// Set to the end of the last function's data plus the 4-byte end marker. For example, an
        /// end at 120 gives 124. It stays 0 when there are no functions.
        /// </summary>
        public int LengthOfSymbols { get; private set; }

        private IEnumerable<ModuleFunction> getFunctionsToWrite()
        {
            return _functions;
        }

        public void WriteData(BinaryPdbWriter writer)
        {
            // A new table is built on each call because MarkNamesAsRequired appends to
            // RelevantEntries.
            _nameTable = new ModuleNameTable(_allNameTableEntries);

            identifyRequiredNameTableEntries();

            writer.Write(4);
            writeFunctions(writer);

            // Taken as the absolute writer position, so it includes the leading 4-byte value.
            ModuleInfo.SizeOfFunctionData = writer.Position;

            var start = writer.Position;
            writeLines(writer);

            // Counts only the files referenced by the functions being written, not every name in
            // the table.
            ModuleInfo.NumberOfFiles = (ushort)_nameTable.RelevantEntries.Count;
            writeFileCheckSum(writer);

            // Measured from before the first line block, so it covers the line blocks and the
            // checksum block, including their headers.
            ModuleInfo.SizeOfLineData = writer.Position - start;

            // The trailing bytes follow the line data and are counted in neither size.
            writer.Write(_tailData);
        }

        private void identifyRequiredNameTableEntries()
        {
            // A set, so a file shared by several functions is marked only once.
            var requiredNames = new HashSet<string>();
            foreach (var f in getFunctionsToWrite())
                if (f.FilePath != null)
                    requiredNames.Add(f.FilePath);

            _nameTable.MarkNamesAsRequired(requiredNames, _nameSequences);
        }

        private void writeFunctions(BinaryPdbWriter writer)
        {
            foreach (var function in getFunctionsToWrite())
            {
                // Recorded before the header so that the scope block can store it as its parent
                // offset.
                var functionStart = (uint)writer.Position;
                writeFunctionHeader(writer, function);

                if (methodHasScope(function))
                    writeScopeBlock(function, writer, functionStart);

                if (function.StoredFunction.OemData != null)
                    writeOemData(writer, function.StoredFunction.OemData);
                
                // The end offset excludes the end marker. It is patched into the header only after
                // the scope and OEM data are written, because before that the offset is not known.
                var end = writer.Position;
                writeEndSymbol(writer);

                writer.GotoPlaceholder(_dataEndPlaceholder);
                writer.Write(end);
                writer.RestorePosition();

                LengthOfSymbols = end + 4;
            }
        }

        private void writeOemData(BinaryPdbWriter writer, byte[] oemData)
        {
            // The OEM bytes are preceded by their length as a 16-bit value.
            writer.Write((ushort)oemData.Length);
            writer.Write(oemData);
        }

        private bool methodHasScope(ModuleFunction method)
        {
            // A scope block is written only when the body declares local variables.
            return method.Definition.Body != null && method.Definition.Body.Variables.Count > 0;
        }

        private void writeFunctionHeader(BinaryPdbWriter writer, ModuleFunction function)
        {
            // Maps the method's metadata token to the offset of this record, which starts at the
            // size field.
            _functionTable.SetFunctionOffset(function.Definition.MetadataToken.ToUInt32(), (uint)writer.Position);
            // The 2-byte size covers everything after the size field up to the 4-byte-aligned end
            // of the record. For example, 48 bytes after the field gives a size of 48.
            var sizeOfStructPlaceHolder = writer.WritePlaceholder(2);
            var functionStarted = writer.Position;
            writer.Write((ushort)0x112A);

            writer.Write(0);
            _dataEndPlaceholder = writer.WritePlaceholder(4);

            writer.Write(0);

            var functionSize = function.Definition.Body == null ? 0 : function.Definition.Body.CodeSize;
            writer.Write(functionSize);
            writer.Write(0);
            writer.Write(0);
            writer.Write(function.StoredFunction.FunctionToken);

            var funcOffset = _offsetAllocator.GetOffsetForFunction(function.StoredFunction.FunctionToken);
            writer.Write(funcOffset);

            writer.Write((ushort)1);
            writer.Write((byte)0);
            writer.BeginUncomparableSection();
            writer.Write((ushort)0);
            writer.EndUncomparableSection();
            // The name is written as stored bytes, followed by a zero terminator and padding to a
            // 4-byte boundary.
            writer.Write(function.StoredFunction.FunctionNameInBytes);
            writer.Write((byte)0);
            writer.AlignPositionTo32Bits();

            var sizeOfStruct = (ushort)(writer.Position - functionStarted);
            writer.GotoPlaceholder(sizeOfStructPlaceHolder);
            writer.Write(sizeOfStruct);
            writer.RestorePosition();
        }

        private void writeScopeBlock(ModuleFunction function, BinaryPdbWriter writer, uint functionStart)
        {
            var sizeOfStructPlaceHolder = writer.WritePlaceholder(2);
            var functionStarted = writer.Position;
            writer.Write((ushort)0x1103);
            // The parent is the header's start position captured in writeFunctions.
            uint parent = functionStart;
            writer.Write(parent);
            // Patched only after the namespaces and variables are written, so it points just
            // before this scope's own end marker.
            int endPlaceholder = writer.WritePlaceholder(4);
            var functionSize = function.Definition.Body.CodeSize;
            writer.Write(functionSize);

            var funcOffset = _offsetAllocator.GetOffsetForFunction(function.StoredFunction.FunctionToken);
            writer.Write(funcOffset);
            writer.Write((ushort)1);
            writer.Write((byte)0);
            writer.AlignPositionTo32Bits();

            var sizeOfStruct = (ushort)(writer.Position - functionStarted);
            writer.GotoPlaceholder(sizeOfStructPlaceHolder);
            writer.Write(sizeOfStruct);
            writer.RestorePosition();

            writeUsedNamespaces(function.StoredFunction.UsedNamespaces, writer);

            writeVariables(writer, function);
            var end = writer.Position;

            writer.GotoPlaceholder(endPlaceholder);
            writer.Write(end);
            writer.RestorePosition();           

            // This marker closes the scope. writeFunctions writes a second one to close the
            // function.
            writeEndSymbol(writer);
        }

        private void writeUsedNamespaces(IList<byte[]> usedNamespaces, BinaryPdbWriter writer)
        {
            // Each namespace gets its own size-prefixed record, zero-terminated and padded to 4
            // bytes.
            foreach (var usedNamespace in usedNamespaces)
            {
                var sizeOfStructPlaceHolder = writer.WritePlaceholder(2);

                var functionStarted = writer.Position;
                writer.Write((ushort)0x1124);
                writer.Write(usedNamespace);
                writer.Write((byte)0);
                writer.AlignPositionTo32Bits();

                var sizeOfStruct = (ushort)(writer.Position - functionStarted);
                writer.GotoPlaceholder(sizeOfStructPlaceHolder);
                writer.Write(sizeOfStruct);
                writer.RestorePosition();
            }

        }

        private void writeVariables(BinaryPdbWriter writer, ModuleFunction function)
        {
            // The token comes from the body's LocalVarToken. It is used both to look up stored
            // variables and in each variable record.
            var functionToken = new SymbolToken(function.Definition.Body.LocalVarToken.ToInt32()).GetToken();
            var matchedVariables = new List<PdbVariable>(function.Definition.Body.Variables.Count);

            foreach (var v in function.Definition.Body.Variables)
            {
                // Locals with no stored match are dropped. The index passed to Write counts
                // matched variables only, not original slots.
                var variable = _dataStore.GetVariable(v.Name, (uint)functionToken);
                if (variable != null)
                    matchedVariables.Add(new PdbVariable(variable, v));
            }

            for (var i = 0; i < matchedVariables.Count; i++)
                matchedVariables[i].Write(functionToken, writer, i);
        }

        private void writeEndSymbol(BinaryPdbWriter writer)
        {
            // A fixed 4-byte value that closes a function or a scope.
            writer.Write(0x60002);
        }

        private void writeLines(BinaryPdbWriter writer)
        {
            // Only functions with a FilePath get a line block.
            foreach (var function in getFunctionsToWrite().Where(f => f.FilePath != null))
            {
                writer.Write(0xF2u);
                // Filled with the byte count from after this field to the end of the column
                // numbers.
                int numberOfBytesInLineDataPlaceholder = writer.WritePlaceholder(4);
                var startPosition = writer.Position;

                var funcOffset = _offsetAllocator.GetOffsetForFunction(function.StoredFunction.FunctionToken);
                writer.Write(funcOffset);

                writer.Write((ushort)1);
                writer.Write((ushort)1);
                writer.Write(function.Definition.Body.CodeSize);

                var instructions = PdbLine.CreateFromInstructions(function.Definition.Body.Instructions);

                var blockStartPosition = writer.Position;

                var fileNameIndex = _nameTable.GetNameIndex(function.FilePath);
                // Each checksum record written below is 8 bytes: a 4-byte index, two zero bytes,
                // and padding to 4 bytes. A local index of 2 therefore gives offset 16, the third
                // record.
                var offsetIntoNameTable = fileNameIndex * 8;
                writer.Write(offsetIntoNameTable);

                writer.Write(instructions.Count);

                int blockSizePlaceHolder = writer.WritePlaceholder(4);
                // All line numbers are written first, then all column numbers, in the same
                // instruction order.
                foreach (var instruction in instructions)
                    instruction.WriteLineNumbers(writer);
                
                foreach (var instruction in instructions)
                    instruction.WriteColumnNumbers(writer);

                
                // Counted from the name-table offset field, so it includes the offset, the count
                // and the size field itself.
                var blockSize = writer.Position - blockStartPosition;
                writer.GotoPlaceholder(blockSizePlaceHolder);
                writer.Write(blockSize);
                writer.RestorePosition();

                var end = writer.Position - startPosition;

                writer.GotoPlaceholder(numberOfBytesInLineDataPlaceholder);
                writer.Write(end);
                writer.RestorePosition();
            }
        }

        private void writeFileCheckSum(BinaryPdbWriter writer)
        {
            writer.Write(0xF4u);

            var sizeOfDataPlaceHolder = writer.WritePlaceholder(4);
            var startPosition = writer.Position;

            // Written in RelevantEntries order, which is the same order GetNameIndex numbers, so
            // the offsets in the line blocks line up with these records.
            foreach (var entry in _nameTable.RelevantEntries)
            {
                writer.Write(entry.Index);
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.AlignPositionTo32Bits();
            }

            var sizeOfData = writer.Position - startPosition;

            writer.GotoPlaceholder(sizeOfDataPlaceHolder);
            writer.Write(sizeOfData);
            writer.RestorePosition();

            ModuleInfo.SizeOfLineData += sizeOfData;
        }

        public PdbModuleInfo ModuleInfo { get; private set; }
    }
}
