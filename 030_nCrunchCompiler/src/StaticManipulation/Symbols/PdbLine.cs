/*
 * Represents one sequence point with its IL offset and encodes it as the line and column entries
 * of a symbol line block.
 */
using System.Collections.Generic;
using Mono.Cecil.Cil;

namespace nCrunch.Compiler.StaticManipulation.Symbols
{
	internal class PdbLine
	{
		private readonly SequencePoint _sequencePoint;
		private readonly int _offset;

		/// <summary>
		/// Instructions without a sequence point are skipped; the others are wrapped, with their IL
		/// offset, in instruction order.
		/// </summary>
		public static IList<PdbLine> CreateFromInstructions(ICollection<Instruction> instructions)
		{
			PdbLine previousLine = null;
			var result = new List<PdbLine>(instructions.Count);

			foreach (var instruction in instructions)
			{
				if (instruction.SequencePoint != null)
				{
					var newLine = new PdbLine(instruction.SequencePoint, instruction.Offset);
					if (!newLine.IsSameAs(previousLine))
					{
						result.Add(newLine);
					}
				}
			}

			return result;
		}

		private PdbLine(SequencePoint sequencePoint, int offset)
		{
			_sequencePoint = sequencePoint;
			_offset = offset;
		}

		/// <summary>
		/// Null never matches. The same sequence point object matches whatever the offset, while a
		/// different object needs equal start and end lines and columns and an equal offset.
		/// </summary>
		public bool IsSameAs(PdbLine line)
		{
			return line != null && (line._sequencePoint == _sequencePoint
			       || (line._sequencePoint.StartLine == _sequencePoint.StartLine &&
			           line._sequencePoint.EndLine == _sequencePoint.EndLine &&
			           line._sequencePoint.StartColumn == _sequencePoint.StartColumn &&
			           line._sequencePoint.EndColumn == _sequencePoint.EndColumn && line._offset == _offset));
		}

		public void WriteLineNumbers(BinaryPdbWriter writer)
		{
			writer.Write(_offset);

			uint totalSpan = (uint) (_sequencePoint.EndLine - _sequencePoint.StartLine);
			uint getLineFlags = ((totalSpan << 24) | ((uint) _sequencePoint.StartLine) | (1u<<31));

			writer.Write(getLineFlags);
		}

		public void WriteColumnNumbers(BinaryPdbWriter writer)
		{
			// Each column is truncated to 16 bits.
			writer.Write((ushort) _sequencePoint.StartColumn);
			writer.Write((ushort) _sequencePoint.EndColumn);
		}
	}
}
