/*
 * Builds a new method signature blob in the blob extension buffer, along with the matching Param
 * table rows. The constructor reserves a four-byte length slot, writes the calling convention,
 * reserves a four-byte parameter-count slot and lets the caller write the return type. Each
 * AddParameter adds a Param row and returns a writer for that parameter's type, and Complete
 * patches both slots.
 */
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
    public struct CilMethodSignatureCreationOperation
    {
        private CilManipulationMethodBufferSet _bufferSet;
        private uint _blobSizePosition;
        private uint _parameterCountPosition;
        private uint _parameterCount;
        private CilTableStructureAdjustment[] _tableStructureAdjustments;
        private CilManipulationBuffer _stringBuffer;
        /// <summary>
        /// Row index of the first added Param row, or null when no parameter was added.
        /// </summary>
        public uint? FirstParameterRowIndex;

        public CilMethodSignatureCreationOperation(CilManipulationMethodBufferSet bufferSet, CilTableStructureAdjustment[] tableStructureAdjustments, CilCallingConvention callingConvention, System.Action<CilTypeSignatureWriter> returnTypeWritingAction, CilManipulationBuffer stringBuffer)
        {
            _bufferSet = bufferSet;
            _stringBuffer = stringBuffer;
            _tableStructureAdjustments = tableStructureAdjustments;

            var buffer = bufferSet.GlobalBlobExtensionBuffer;
            _blobSizePosition = buffer.Position;
            buffer.Skip(4);
            buffer.WriteByte((byte) callingConvention);

            _parameterCountPosition = buffer.Position;
            buffer.Skip(4);

            _parameterCount = 0;
            FirstParameterRowIndex = null;

            returnTypeWritingAction(new CilTypeSignatureWriter(buffer));
        }

        public CilTypeSignatureWriter AddParameter(CilNullTerminatedString name, ParamAttributes paramAttributes)
        {
            // Incremented first, so parameter sequence numbers start at 1.
            _parameterCount++;

            uint adjustedRowIndex = _tableStructureAdjustments[8].GetNextRowIndex();

            if (!FirstParameterRowIndex.HasValue)
                FirstParameterRowIndex = adjustedRowIndex;

            // Table 8 is the Param table; the new row holds the attributes, the sequence number
            // and the name.
            CilParamTable.WriteNewRow(_tableStructureAdjustments[8].GetNewRowData(5000), paramAttributes, (ushort)_parameterCount, name, _stringBuffer);

            // The parameter's type must be written through this writer before the next
            // AddParameter or Complete, as types go straight into the blob in order.
            return new CilTypeSignatureWriter(_bufferSet.GlobalBlobExtensionBuffer);
        }

        public void Complete()
        {
            var buffer = _bufferSet.GlobalBlobExtensionBuffer;

            uint endPosition = buffer.Position;
            // The size excludes the length slot. Example: a void return written as one byte with
            // no parameters gives 1+4+1=6.
            uint blobSize = endPosition - _blobSizePosition - 4;

            buffer.GetAddress(_blobSizePosition).WriteCompressedUInt32AtMaxSize(blobSize);
            buffer.GetAddress(_parameterCountPosition).WriteCompressedUInt32AtMaxSize(_parameterCount);
        }
    }
}
