/*
 * Identifies a function by module id plus offset inside that module. It gives value equality, a
 * matching hash and an ordering by module then offset, so addresses can act as dictionary keys or
 * be sorted.
 */
using System;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
	public class FunctionAddress : IComparable
	{
		public FunctionAddress (ushort moduleId, uint functionOffsetInModule)
		{
			ModuleId = moduleId;
			FunctionOffsetInModule = functionOffsetInModule;
		}

		public ushort ModuleId { get; set; }
		public uint FunctionOffsetInModule { get; set; }

		public override bool Equals (object obj)
		{
			if (obj == null)
				return false;

			if (ReferenceEquals (this, obj))
				return true;

			if (obj.GetType () != typeof(FunctionAddress))
				return false;

			return Equals ((FunctionAddress)obj);
		}

		public bool Equals (FunctionAddress other)
		{
			if (other == null)
				return false;

			if (ReferenceEquals (this, other))
				return true;

			return other.ModuleId == ModuleId && other.FunctionOffsetInModule == FunctionOffsetInModule;
		}

		public override int GetHashCode ()
		{
			unchecked {
				// Equal addresses hash alike because both fields feed the hash, with the module id
				// multiplied by 397 before XOR.
				return (ModuleId.GetHashCode () * 397) ^ FunctionOffsetInModule.GetHashCode ();
			}
		}

		public int CompareTo (object obj)
		{
			// Null or non-address objects return -1. Module ids subtract as ints, so module 3
			// against 5 yields -2. Offsets compare by their unsigned difference cast to int.
			FunctionAddress other = obj as FunctionAddress;

			if (other == null)
				return -1;

			if (other.ModuleId != ModuleId)
				return ModuleId - other.ModuleId;

			return (int)(FunctionOffsetInModule - other.FunctionOffsetInModule);
		}
	}
}
