/*
 * Splits an Implementation coded index: the low two bits select the target table and the rest give
 * the row, so coded value 13 yields tag 1 and row 3.
 */
namespace nCrunch.Compiler.Cil.Types
{
	public struct CilImplementationIndex
	{
		private readonly uint _codedIndex;

		public CilImplementationIndex(uint codedIndex)
		{
			_codedIndex = codedIndex;
		}

		public uint TableIndex
		{
			get { return _codedIndex >> 2; }
		}

		public CilImplementationIndexType RedirectionTarget
		{
			get { return (CilImplementationIndexType)(_codedIndex & 3); }
		}
	}
}
