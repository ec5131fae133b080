/*
 * An in-memory PDB stream that can reserve zero-filled space and mark uncomparable sections, whose
 * base markers do nothing.
 */
using System.IO;

namespace nCrunch.Compiler.StaticManipulation.Symbols
{
    public class PdbStream : MemoryStream
    {
        public virtual void WritePlaceholder(int placeholderSize)
        {
            // A new array is all zeros, so this writes placeholderSize zero bytes.
            byte[] b = new byte[placeholderSize];
            Write(b, 0, placeholderSize);
        }

        public virtual void BeginUncomparableSection()
        {
        }

        public virtual void EndUncomparableSection()
        {
        }
    }
}
