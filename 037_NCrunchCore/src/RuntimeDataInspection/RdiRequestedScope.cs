/*
 * Serializable key naming a requested scope by component, member and starting scope id, with all
 * three set once in the constructor. Equality and hashing both use all three values, so equal keys
 * meet in hashed collections.
 */
using System;
using nCrunch.Common;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.TestExecution;

namespace nCrunch.Core.RuntimeDataInspection
{
	[Serializable]
	public class RdiRequestedScope 
	{
		public RdiRequestedScope(ComponentUniqueName componentUniqueName, MemberId member, RdiScopeDurableId startingScopeId)
		{
			ComponentUniqueName = componentUniqueName;
			Member = member;
			StartingScopeId = startingScopeId;
		}
				
		public ComponentUniqueName ComponentUniqueName { get; }
		
		public MemberId Member { get; }

		public RdiScopeDurableId StartingScopeId { get; }
		
		public override int GetHashCode()
		{
			// XOR of the three hashes, which is consistent with Equals because it compares the
			// same three values.
			return ComponentUniqueName.GetHashCode() ^ Member.GetHashCode() ^ StartingScopeId.GetHashCode();
		}
		
		public override bool Equals(object obj)
		{
			var m = obj as RdiRequestedScope;
			if (m == null)
				return false;
			// Each property is compared with its type's == operator, so equality follows that
			// type's own definition.
			return  m.ComponentUniqueName == ComponentUniqueName && m.Member == Member && m.StartingScopeId == StartingScopeId;
		}
	}
}
