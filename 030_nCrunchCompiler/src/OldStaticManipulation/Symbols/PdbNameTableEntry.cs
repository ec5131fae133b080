/*
 * Holds one name-table entry whose name and index are fixed at construction, plus a Sequence that
 * stays 0 until a caller assigns it.
 */
namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
    public class PdbNameTableEntry
    {
        private string name;
        private int index;
        private int sequence;

        public PdbNameTableEntry(string name, int index)
        {
            SetName(name);
            SetIndex(index);
        }

        public string Name
        {
            get { return name; }
        }

        private void SetName(string name)
        {
            this.name = name;
        }

        public int Index
        {
            get { return index; }
        }

        private void SetIndex(int index)
        {
            this.index = index;
        }

        public int Sequence
        {
            get { return sequence; }
            set { sequence = value; }
        }
    }
}
