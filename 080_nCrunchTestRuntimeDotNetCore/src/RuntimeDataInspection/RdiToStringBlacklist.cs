/*
 * Lists the type ids whose ToString is not called during inspection. The ids come from the
 * namespace-and-name overload of GenerateTypeId, which hashes the same way as the Type overload
 * for non-nested types.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	[DebuggerStepThrough]
	public static class RdiToStringBlacklist
	{
		private static readonly Dictionary<ulong, bool> _blacklist = new Dictionary<ulong, bool>
		{
			{ ReflectionTypeIdGenerator.GenerateTypeId("NUnit.Framework.Constraints", "ConstraintExpression"), true },
			{ ReflectionTypeIdGenerator.GenerateTypeId("NUnit.Framework.Constraints", "ItemsConstraintExpression"), true },
			{ ReflectionTypeIdGenerator.GenerateTypeId("NUnit.Framework.Constraints", "ResolvableConstraintExpression"), true }
		};

		public static bool TypeIsUnsupportedForToStringByRdi(ulong typeId)
		{
			return _blacklist.ContainsKey(typeId);
		}
	}
}
