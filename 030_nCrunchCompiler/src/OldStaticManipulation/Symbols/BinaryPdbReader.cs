/*
 * A BinaryReader over a PDB stream that exposes the stream position as an int and can skip ahead
 * to the next 4-byte boundary.
 */
using System.IO;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols;

public class BinaryPdbReader : BinaryReader
{
    private readonly Stream stream;

    public BinaryPdbReader(Stream stream) : base(stream)
    {
        this.stream = stream;
    }

    public int Position
    {
        get => (int)stream.Position;
        set => stream.Position = value;
    }

    public void AlignPositionTo32Bits()
    {
        // For example, position 5 gives 3, so three bytes are read and discarded to reach 8.
        // Position 8 gives 4, which means it is already aligned.
        var alignmentBytes = 4 - ((int)stream.Position % 4);
        if (alignmentBytes == 4)
            return;

        for (var i = 0; i < alignmentBytes; i++)
        {
            ReadByte();
        }
    }
}
