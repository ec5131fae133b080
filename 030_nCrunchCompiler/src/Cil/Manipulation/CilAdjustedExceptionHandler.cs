/*
 * Holds one exception-handling clause with already-adjusted offsets and writes it into a method
 * body buffer in either the small or the fat clause layout. IsTiny reports whether the values fit
 * the small layout's field widths.
 */
using System;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
	public struct CilAdjustedExceptionHandler
	{
		public CilExceptionHandlerType Flags;
		public uint TryOffset;
		public uint TryLength;
		public uint HandlerOffset;
		public uint HandlerLength;
		/// <summary>
		/// Holds the catch type's metadata token or the filter code offset; which one depends on
		/// the constructor used.
		/// </summary>
		public uint ClassTokenOrFilterOffset;

		public CilAdjustedExceptionHandler(CilExceptionHandlerType flags, uint tryOffset, uint tryLength, uint handlerOffset, uint handlerLength, CilMetadataToken classToken)
		{
			Flags = flags;
			TryOffset = tryOffset;
			TryLength = tryLength;
			HandlerOffset = handlerOffset;
			HandlerLength = handlerLength;
			ClassTokenOrFilterOffset = classToken.Token;
		}

		public CilAdjustedExceptionHandler(CilExceptionHandlerType flags, uint tryOffset, uint tryLength, uint handlerOffset, uint handlerLength, uint filterOffset)
		{
			Flags = flags;
			TryOffset = tryOffset;
			TryLength = tryLength;
			HandlerOffset = handlerOffset;
			HandlerLength = handlerLength;
			ClassTokenOrFilterOffset = filterOffset;
		}

		public bool IsTiny
		{
			// The small layout gives offsets 16 bits and lengths 8 bits, so a try block of length
			// 300 needs the fat form.
			get { return TryLength < 256 && HandlerLength < 256 && TryOffset < 65536 && HandlerOffset < 65536; }
		}

		/// <summary>
		/// Writes 12 bytes: 2 for flags, 2 for the try offset, 1 for the try length, 2 for the
		/// handler offset, 1 for the handler length and 4 for the token or filter offset.
		/// </summary>
		public void WriteInTinyForm(CilManipulationBuffer methodBodyBuffer)
		{
			methodBodyBuffer.WriteUInt16((ushort) Flags);
			methodBodyBuffer.WriteUInt16((ushort) TryOffset);
			methodBodyBuffer.WriteByte((byte) TryLength);
			methodBodyBuffer.WriteUInt16((ushort) HandlerOffset);
			methodBodyBuffer.WriteByte((byte) HandlerLength);
			methodBodyBuffer.WriteUInt32(ClassTokenOrFilterOffset);
		}

		/// <summary>
		/// Writes 24 bytes as six 4-byte fields, with flags widened to 32 bits.
		/// </summary>
		public void WriteInFatForm(CilManipulationBuffer methodBodyBuffer)
		{
			methodBodyBuffer.WriteUInt32((ushort) Flags);
			methodBodyBuffer.WriteUInt32(TryOffset);
			methodBodyBuffer.WriteUInt32(TryLength);
			methodBodyBuffer.WriteUInt32(HandlerOffset);
			methodBodyBuffer.WriteUInt32(HandlerLength);
			methodBodyBuffer.WriteUInt32(ClassTokenOrFilterOffset);
		}
	}
}
