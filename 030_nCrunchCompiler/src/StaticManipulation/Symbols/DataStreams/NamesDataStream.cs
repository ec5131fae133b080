/*
 * Writes the names stream. It starts with a fixed 32-bit value and a 1, then a length-prefixed
 * buffer of UTF-8 names that begins with a zero byte. After the buffer comes the count of all
 * stored names, then one 4-byte offset per name in PositionInMap order, then the NameTable's entry
 * count. Names with a negative PositionInBuffer are left out of the buffer and get offset 0.
 * NameTableEntries is rebuilt on each WriteData call.
 */
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Compiler.StaticManipulation.Symbols.DataStreams
{
    internal class NamesDataStream : IPdbDataStream
    {
        private PdbDataStore _dataStore;

        public NamesDataStream(PdbDataStore dataStore)
        {
            _dataStore = dataStore;
        }

        public void WriteData(BinaryPdbWriter writer)
        {
            writer.Write(0xeffeeffe);
            writer.Write(1);

            var lengthPlaceHolder = writer.WritePlaceholder(4);
            var nameTable = new NameTable();
            var startPosition = writer.Position;
            writer.Write((byte)0);

            NameTableEntries = new List<PdbNameTableEntry>();

            var i = 0;
            // Only names with a non-negative PositionInBuffer are written, in their existing
            // buffer order.
            var names = _dataStore.Names.Where(n => n.PositionInBuffer >= 0).OrderBy(n => n.PositionInBuffer).ToArray();

            foreach (var storedName in names)
            {
                writer.WriteUTF8String(storedName.Name);
                nameTable.AddToTable(storedName.Name);
                // Renumbers each written name to its consecutive position, which the offset loop
                // below uses as the NameTable index.
                storedName.PositionInBuffer = i;

                NameTableEntries.Add(new PdbNameTableEntry(storedName.Name, nameTable.GetNameStartByIndex(i) + 1));
                
                i++;
            }

            var length = writer.Position - startPosition;
            writer.GotoPlaceholder(lengthPlaceHolder);
            writer.Write(length);
            writer.RestorePosition();
            // This count includes names that were left out of the buffer.
            writer.Write(_dataStore.Names.Count);

            foreach (var storedName in _dataStore.Names.OrderBy(n => n.PositionInMap))
            {
                if (storedName.PositionInBuffer < 0)
                {
                    writer.Write(0);     
                    continue;               
                }
                
                writer.Write(nameTable.GetNameStartByIndex(storedName.PositionInBuffer) + 1);
            }

            writer.Write(nameTable.NumberOfEntries);
        }

        public IList<PdbNameTableEntry> NameTableEntries { get; private set; }
    }
}
