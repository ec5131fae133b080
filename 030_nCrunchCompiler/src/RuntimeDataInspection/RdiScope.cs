using System;
using System.Runtime.InteropServices;

namespace nCrunch.Compiler.RuntimeDataInspection
{
	/// <summary>
	/// A scope of a method for runtime data inspection: the method body itself or a loop within
	/// it, with the ids of the scope that encloses it. Transient ids start at 1, so a default
	/// scope stands for none.
	/// </summary>
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RdiScope
	{
		public readonly UInt32 TransientId;
		public readonly RdiScopeDurableId DurableId;
		public readonly UInt32 ParentScopeTransientId;
		public readonly UInt16 ParentScopeInternalId;

		public RdiScope(UInt32 transientId, RdiScopeDurableId durableId, UInt32 parentScopeTransientId, UInt16 parentScopeInternalId)
		{
			TransientId = transientId;
			DurableId = durableId;
			ParentScopeTransientId = parentScopeTransientId;
			ParentScopeInternalId = parentScopeInternalId;
		}

		public Boolean IsNull => TransientId == 0;

		/// <summary>
		/// The outer scope of a method is the only one without an enclosing scope.
		/// </summary>
		public Boolean IsOuterScope => ParentScopeTransientId == 0;

		/// <summary>
		/// The enclosing scope lies in the same method; the outer scope has none (Empty).
		/// </summary>
		public RdiScopeDurableId ParentScopeId => IsOuterScope ? RdiScopeDurableId.Empty : new RdiScopeDurableId(DurableId.MethodId, ParentScopeInternalId);

		public override String ToString()
		{
			return "[Scope " + TransientId + " " + DurableId + " in " + ParentScopeTransientId + "]";
		}
	}
}
