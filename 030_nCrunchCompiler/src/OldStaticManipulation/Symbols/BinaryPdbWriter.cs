/*
 * A BinaryWriter over a PdbStream that adds placeholder back-patching, 512-byte page alignment,
 * 4-byte zero padding, null-terminated strings and pass-through uncomparable-section markers. To
 * back-patch, call WritePlaceholder to reserve space and keep the returned offset, GotoPlaceholder
 * to seek there, write the value, then RestorePosition. Only one saved position exists, so each
 * GotoPlaceholder must be followed by RestorePosition before the next one.
 */
using System.IO;
using System.Text;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols;

public class BinaryPdbWriter : BinaryWriter
{
    private readonly PdbStream pdbStream;
    private long savedPosition;

    public BinaryPdbWriter(PdbStream stream) : base(stream)
    {
        pdbStream = stream;
    }

    public void BeginUncomparableSection()
    {
        pdbStream.BeginUncomparableSection();
    }

    public void EndUncomparableSection()
    {
        pdbStream.EndUncomparableSection();
    }

    public int WritePlaceholder(int placeholderSize)
    {
        // The offset is taken before reserving, so it points at the start of the reserved bytes.
        var position = (int)pdbStream.Position;
        pdbStream.WritePlaceholder(placeholderSize);

        return position;
    }

    public void GotoPlaceholder(int placeholderPosition)
    {
        savedPosition = pdbStream.Position;
        pdbStream.Seek(placeholderPosition, SeekOrigin.Begin);
    }

    public new int Position => (int)pdbStream.Position;

    public void RestorePosition()
    {
        pdbStream.Seek(savedPosition, SeekOrigin.Begin);
    }

    public void AlignPositionWithNextPage()
    {
        // For example, position 1000 gives 512 - 488 = 24, so the stream seeks forward to 1024. It
        // seeks rather than writing bytes.
        var alignmentBytes = 512 - (pdbStream.Position % 512);
        if (alignmentBytes == 512)
            return;

        pdbStream.Seek(alignmentBytes, SeekOrigin.Current);
    }

    /// <summary>
    /// Keeps only the low byte of each char, then adds a zero terminator.
    /// </summary>
    public void WriteAsciiString(string str)
    {
        for (var i = 0; i < str.Length; i++)
            Write((byte)str[i]);

        Write((byte)0);
    }

    public void WriteUTF8String(string str)
    {
        var bytes = Encoding.UTF8.GetBytes(str);
        for (var i = 0; i < bytes.Length; i++)
            Write(bytes[i]);

        Write((byte)0);
    }

    /// <summary>
    /// Unlike the reader, this pads by writing zero bytes rather than skipping.
    /// </summary>
    public void AlignPositionTo32Bits()
    {
        var alignmentBytes = 4 - ((int)pdbStream.Position % 4);
        if (alignmentBytes == 4)
            return;

        for (var i = 0; i < alignmentBytes; i++)
        {
            Write((byte)0);
        }
    }
}
