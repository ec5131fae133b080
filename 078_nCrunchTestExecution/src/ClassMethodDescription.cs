/*
 * Describes a method found in a class: its first line, a hash of the method, its declaring class,
 * its identifier and flags for how it exists in code. ClassMethodData groups these descriptions by
 * id, together with an FNV64 hash accumulator.
 */
using System.Collections.Generic;
using nCrunch.Common;

namespace nCrunch.TestExecution
{
	public class ClassMethodData
	{
		public Dictionary<ulong, ClassMethodDescription> ClassMethodsById = new Dictionary<ulong, ClassMethodDescription>();
		public FNV64 TotalHashOfAllIL = new FNV64(2166136261);
	}

	[System.Serializable]
	public class ClassMethodDescription
	{
		public ClassMethodDescription(MemberId snapshotComponentMemberId, int lineNumber, ulong methodImpactHash, ulong declaringClassId, TransientClassMethodIdentifier methodIdentifier,
			bool isVirtualMethodRepresentingClass = false, bool isInherited = false, bool hasGeneratedName = false, bool isOverridingMethod = false, bool isConstructor = false)
		{
			ClassMethodHash = methodImpactHash;
			FirstLineOfMethod = new MemberLine(snapshotComponentMemberId, lineNumber);
			IsVirtualMethodRepresentingClass = isVirtualMethodRepresentingClass;
			IsInherited = isInherited;
			IsOverridingMethod = isOverridingMethod;
			HasGeneratedName = hasGeneratedName;
			DeclaringClassId = declaringClassId;
			IsConstructor = isConstructor;
			MethodIdentifier = methodIdentifier;
		}

		public TransientClassMethodIdentifier MethodIdentifier { get; private set; }
		public MemberLine FirstLineOfMethod { get; private set; }
		public ulong ClassMethodHash { get; private set; }
		public ulong DeclaringClassId { get; private set; }
		public bool IsVirtualMethodRepresentingClass { get; private set; }
		public bool IsInherited { get; private set; }
		public bool HasGeneratedName { get; private set; }
		public bool IsOverridingMethod { get; private set; }
		public bool IsConstructor { get; private set; }
		/// <summary>
		/// False for a method that only stands for its class or is inherited, so an inherited
		/// override never counts here or as polymorphic.
		/// </summary>
		public bool IsPhysicallyExistingInStaticCode { get { return !IsVirtualMethodRepresentingClass && !IsInherited; } }
		/// <summary>
		/// True only for a method that physically exists and either overrides or is a constructor;
		/// one that does neither gives false.
		/// </summary>
		public bool IsPolymorphic { get { return IsPhysicallyExistingInStaticCode && (IsOverridingMethod || IsConstructor); } }

		public override string ToString()
		{
			return "Member: " + FirstLineOfMethod.SnapshotComponentMemberId + " Line: " + FirstLineOfMethod.LineNumber;
		}
	}
}
