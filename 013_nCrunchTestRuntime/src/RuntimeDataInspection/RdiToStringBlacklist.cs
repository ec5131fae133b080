/*
 * Answers whether a type id, built from namespace and name, belongs to a fixed set of NUnit
 * constraint expression types that runtime data inspection should not call ToString on.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace nCrunch.TestRuntime.RuntimeDataInspection
{
    [DebuggerStepThrough]
    public static class RdiToStringBlacklist
    {
        /// <summary>
        /// Ids are computed once with the same hashing used for runtime types, so
        /// GenerateTypeId(type) for one of these non-nested types finds a match.
        /// </summary>
        private static readonly Dictionary<ulong, bool> _blacklist = new Dictionary<ulong, bool>
                                                                     {
                                                                         {ReflectionTypeIdGenerator.GenerateTypeId("NUnit.Framework.Constraints", "ConstraintExpression"), true},
                                                                         {ReflectionTypeIdGenerator.GenerateTypeId("NUnit.Framework.Constraints", "ItemsConstraintExpression"), true},
                                                                         {ReflectionTypeIdGenerator.GenerateTypeId("NUnit.Framework.Constraints", "ResolvableConstraintExpression"), true}
                                                                     };

        public static bool TypeIsUnsupportedForToStringByRdi(ulong typeId)
        {
            return _blacklist.ContainsKey(typeId);
        }
    }
}
