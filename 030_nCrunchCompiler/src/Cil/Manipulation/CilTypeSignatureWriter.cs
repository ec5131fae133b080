/*
 * CilTypeSignatureCreationBuffer gives type signatures new TypeSpec rows. Each distinct signature
 * is copied once into a private byte buffer as a length-prefixed blob entry and gets the next row
 * index after the module's existing TypeSpec rows. ApplyTypeSignaturesToManipulationBuffers then
 * adds one TypeSpec row per entry to the global table adjustments, pointing at the entry's blob
 * offset, and copies the whole private buffer into the global blob extension buffer.
 * CilTypeSignatureWriter writes signature elements into a manipulation buffer.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
	public class CilTypeSignatureCreationBuffer
	{
		private byte[] _buffer;
		private uint _bufferSize;
		private CilAddress _writePosition;
		private readonly uint _initialTypeSpecTableRowCount;
		private readonly CilModule _module;

		/// <summary>
		/// Keys compare with CilTypeSignature.Equals, so equal signatures share one row; stored
		/// keys refer to the copies in _buffer.
		/// </summary>
		private readonly Dictionary<CilTypeSignature, uint> _typeAssignmentTableRowIndexByTypeAssignment = new Dictionary<CilTypeSignature, uint>(200, new LambdaBoxlessEqualityComparer<CilTypeSignature>((a, b) => a.Equals(b)));
		/// <summary>
		/// Entry i holds the private buffer offset of the blob entry for the i-th new TypeSpec row.
		/// </summary>
		private readonly List<uint> _typeSignatureBufferIndexesByNewTypeSpecRowIndex = new List<uint>(100);

		public CilTypeSignatureCreationBuffer(CilModule module)
		{
			_buffer = new byte[2000];
			_module = module;
			_initialTypeSpecTableRowCount = module.TypeSpecTable.TableInfo.NumberOfRows;
			_writePosition = new CilAddress(_buffer, 0);
		}

		public uint AddTypeSignature(CilTypeSignature typeSignature)
		{
			uint newRowIndex;
			if (_typeAssignmentTableRowIndexByTypeAssignment.TryGetValue(typeSignature, out newRowIndex))
				return newRowIndex;

			var originalSignatureSize = typeSignature.SizeInBytes;

			// A compressed length prefix takes at most 4 bytes, so this bounds the space needed.
			var requiredBufferSize = originalSignatureSize + 4 /* signatureTokenSize */ + _writePosition.Offset;
			if (_buffer.Length < requiredBufferSize)
			{
				// Grows to twice the old length plus the requirement: 2000 bytes with 1990 used
				// and a 20-byte signature need 2014 and grow to 6014. The write position is
				// rebuilt because it refers to the old array.
				Array.Resize(ref _buffer, (int) (_buffer.Length*2 + requiredBufferSize));
				_writePosition = new CilAddress(_buffer, _writePosition.Offset);
			}

			// The offset is taken before the length prefix, since a blob heap index points at the
			// prefix.
			_typeSignatureBufferIndexesByNewTypeSpecRowIndex.Add(_writePosition.Offset);

			_writePosition.WriteCompressedUInt32AndAdvance(originalSignatureSize);
			// The stored signature refers to the copy, which starts after the prefix.
			var newTypeSignature = new CilTypeSignature(_writePosition, _module);
			_writePosition.CopyBytesAndAdvance(typeSignature.Address, originalSignatureSize);

			// Example: a module with 7 TypeSpec rows gives the first new signature 8 and the
			// second 9.
			var newTypeSpecRowIndex = _initialTypeSpecTableRowCount + (uint) _typeSignatureBufferIndexesByNewTypeSpecRowIndex.Count;
			_typeAssignmentTableRowIndexByTypeAssignment[newTypeSignature] = newTypeSpecRowIndex;
			return newTypeSpecRowIndex;
		}

		public void ApplyTypeSignaturesToManipulationBuffers(CilManipulationMethodBufferSet manipulationBuffers)
		{
			for (var i = 0; i < _typeSignatureBufferIndexesByNewTypeSpecRowIndex.Count; i++)
			{
				// Private offsets become heap offsets by adding the global blob buffer's
				// HeapPosition, read before the bytes are copied in below.
				var finalBufferOffset = _typeSignatureBufferIndexesByNewTypeSpecRowIndex[i] + manipulationBuffers.GlobalBlobExtensionBuffer.HeapPosition;
				// Only the row counter matters here; the returned index is discarded.
				manipulationBuffers.GlobalTableStructureAdjustments[(int) CilTableId.TypeSpec].GetNextRowIndex();
				// Each new TypeSpec row is written as its 4-byte blob offset.
				manipulationBuffers.GlobalTableStructureAdjustments[(int) CilTableId.TypeSpec].GetNewRowData(5000).WriteUInt32(finalBufferOffset);
			}

			manipulationBuffers.GlobalBlobExtensionBuffer.Copy(_buffer, 0, _writePosition.Offset);
		}
	}

	public struct CilTypeSignatureWriter
	{
		private readonly CilManipulationBuffer _buffer;

		public CilTypeSignatureWriter(CilManipulationBuffer buffer)
		{
			_buffer = buffer;
		}

		public void CopyFromOtherAssembly(CilTypeSignature signature, CilManipulationOperation manipulationOperation)
		{
			signature.CopyIntoTargetAssembly(_buffer, manipulationOperation);
		}

		public void WriteElementType(ElementType elementType)
		{
			_buffer.WriteByte((byte) elementType);
		}

		/// <summary>
		/// Writes the Class element type followed by the type's coded index in compressed form.
		/// </summary>
		public void WriteClass(CilTypeDefOrRefIndex typeRef)
		{
			_buffer.WriteByte((byte) ElementType.Class);
			_buffer.WriteCompressedUInt32(typeRef.CodedIndex);
		}
	}
}
