/*
 * Pairs a name with its position in a buffer and its position in a map.
 */
using System;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
	public class StoredName
	{
		private string name;
		private Int32 positionInBuffer;
		private Int32 positionInMap;
		public StoredName(string name, Int32 positionInBuffer, Int32 positionInMap)
		{
			setName(name);
			// PositionInBuffer is the only value with a public setter, so it can be changed after
			// construction. Name and PositionInMap stay fixed.
			PositionInBuffer = positionInBuffer;
			setPositionInMap(positionInMap);
		}
		public string Name
		{
			get
			{
				return name;
			}
		}
		private void setName(string b)
		{
			name = b;
		}
		public Int32 PositionInBuffer
		{
			get
			{
				return positionInBuffer;
			}
			set
			{
				positionInBuffer = value;
			}
		}
		public Int32 PositionInMap
		{
			get
			{
				return positionInMap;
			}
		}
		private void setPositionInMap(Int32 b)
		{
			positionInMap = b;
		}
	}
}
