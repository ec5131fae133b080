using System;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
	/// <summary>
	/// A dictionary key made from a variable name and a token.
	/// </summary>
	public class VariableKey
	{
		private string name;
		
		private uint token;
		
		public VariableKey(string name, uint token)
		{
			this.token = token;
			this.name = name;
		}
		
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (ReferenceEquals(this, obj))
			{
				return true;
			}
			// Only an exact VariableKey matches, so a subclass instance is never equal to a base
			// instance.
			return obj.GetType() == typeof(VariableKey) && this.Equals((VariableKey)obj);
		}
		
		public bool Equals(VariableKey other)
		{
			if (other == null)
			{
				return false;
			}
			if (ReferenceEquals(this, other))
			{
				return true;
			}
			// object.Equals compares the strings by value and lets two null names match.
			return object.Equals(other.name, this.name) && other.token == this.token;
		}
		
		public override int GetHashCode()
		{
			int nameHash = this.name != null ? this.name.GetHashCode() : 0;
			// Multiplication binds tighter than XOR, so the result is (nameHash * 397) ^
			// tokenHash. A null name contributes 0.
			return nameHash * 397 ^ this.token.GetHashCode();
		}
		
		public override string ToString()
		{
			// For example, "x" with token 5 gives "x@5".
			return this.name + "@" + this.token.ToString();
		}
	}
}
