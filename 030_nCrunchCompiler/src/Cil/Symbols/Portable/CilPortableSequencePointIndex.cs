/*
 * Builds a per-method lookup from IL byte offset to source sequence point, read from the method's
 * MethodDebugInformation row in the portable PDB. TryIndexMethodSequencePoints must run for a
 * method before GetSequencePoint is asked about that method, because one array is reused for every
 * method. The array only ever grows. Offsets above the highest one recorded come back as
 * CilSequencePoint.Null.
 */
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Symbols.Portable.Tables;

namespace nCrunch.Compiler.Cil.Symbols.Portable;

public class CilPortableSequencePointIndex : ICilSequencePointIndex
{
    private readonly CilPortableSymbolsModule _module;

    /// <summary>
    /// Indexed directly by IL byte offset, so its length must be at least the current method's code
    /// size. It starts at 1000 entries and is replaced by a larger array when a method needs more.
    /// </summary>
    private CilSequencePoint[] _sequencePointByInstructionOffset = new CilSequencePoint[1000];
    private int _highestAvailableOffset;

    public CilPortableSequencePointIndex(CilPortableSymbolsModule module)
    {
        _module = module;
    }

    public bool TryIndexMethodSequencePoints(CilMethodBody methodBody, uint methodTableRowIndex)
    {
        uint methodBodyCodeLength = methodBody.CodeSizeInBytes;
        // Example: a 2000-byte method body finds 1000 entries too few and gets a 3000-entry array,
        // which later methods up to that size reuse.
        if (_sequencePointByInstructionOffset.Length < methodBodyCodeLength)
        {
            //Allocate 50% extra to avoid repeated allocations on large methods
            _sequencePointByInstructionOffset = new CilSequencePoint[(int)(methodBodyCodeLength * 1.5)];
        }

        // Only StartLine is cleared, and only across this method's code range, so offsets without
        // a sequence point read back with StartLine 0. Their other fields may still hold values
        // from an earlier method.
        for (int i = 0; i < methodBodyCodeLength; i++)
        {
            _sequencePointByInstructionOffset[i].StartLine = 0;
        }

        CilMethodDebugInformation debugInfo = _module.MethodDebugInformationTable!.GetRowByIndex(methodTableRowIndex);
        // -1 means no sequence point has been seen, which makes the method return false for a
        // method without any.
        _highestAvailableOffset = -1;

        foreach (CilPortableSequencePoint sequencePoint in debugInfo.SequencePoints)
        {
            _sequencePointByInstructionOffset[sequencePoint.Offset] = new CilSequencePoint
            {
                DocumentId = sequencePoint.DocumentTableRowIndex,
                StartLine = sequencePoint.StartLine,
                EndLine = sequencePoint.StartLine + sequencePoint.Lines,
                StartColumn = sequencePoint.StartColumn,
                EndColumn = (uint)(sequencePoint.StartColumn + sequencePoint.Columns)
            };

            if (sequencePoint.Offset > _highestAvailableOffset)
            {
                _highestAvailableOffset = (int)sequencePoint.Offset;
            }
        }

        return _highestAvailableOffset >= 0;
    }

    public CilSequencePoint GetSequencePoint(uint instructionOffset)
    {
        // The uint and the int are both widened to long for this comparison, so while the value is
        // -1 every offset returns Null instead of reading stale array entries.
        if (instructionOffset > _highestAvailableOffset)
        {
            return CilSequencePoint.Null;
        }

        return _sequencePointByInstructionOffset[instructionOffset];
    }
}
