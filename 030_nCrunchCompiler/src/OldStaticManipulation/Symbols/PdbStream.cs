/*
 * An in-memory stream that can write a run of zero bytes to reserve space, plus two empty virtual
 * section hooks.
 */
using System;
using System.IO;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
	public class PdbStream : MemoryStream
	{
		/// <summary>
		/// Writes placeholderSize zero bytes at the current position, so 4 reserves four bytes.
		/// </summary>
		public virtual void WritePlaceholder(Int32 placeholderSize)
		{
			byte[] array = new byte[placeholderSize];
			this.Write(array, 0, placeholderSize);
		}
		public virtual void BeginUncomparableSection()
		{
		}
		public virtual void EndUncomparableSection()
		{
		}
	}
}
