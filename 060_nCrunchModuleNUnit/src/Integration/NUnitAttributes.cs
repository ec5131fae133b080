/*
 * Holds the full names of the NUnit attributes that test discovery looks for, together with a
 * numeric type id for each one. Each id is computed by CilTypeIdGenerator from the namespace and
 * the type name. NUnitCilTestFinder compares attribute type ids against these values rather than
 * comparing name strings.
 */
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Module.NUnit.Integration
{
    public static class NUnitAttributes
    {
        public const string CategoryAttribute = "NUnit.Framework.CategoryAttribute";
        public const string TestAttribute = "NUnit.Framework.TestAttribute";
        public const string TestFixtureAttribute = "NUnit.Framework.TestFixtureAttribute";
        public const string IgnoreAttribute = "NUnit.Framework.IgnoreAttribute";
        public const string ExplicitAttribute = "NUnit.Framework.ExplicitAttribute";
        public const string TheoryAttribute = "NUnit.Framework.TheoryAttribute";
        public const string TestCaseAttribute = "NUnit.Framework.TestCaseAttribute";
        public const string TestCaseSourceAttribute = "NUnit.Framework.TestCaseSourceAttribute";

        /// <summary>
        /// These ids are static readonly, so each one is computed once, when the class is
        /// initialised. Each id is built from the same namespace and name as the matching string
        /// constant above. If you add an attribute, add both the constant and the id, and keep them
        /// consistent.
        /// </summary>
        public static readonly ulong CategoryAttributeId = CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "CategoryAttribute");
        public static readonly ulong TestAttributeId = CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "TestAttribute");
        public static readonly ulong TestFixtureAttributeId = CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "TestFixtureAttribute");
        public static readonly ulong IgnoreAttributeId = CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "IgnoreAttribute");
        public static readonly ulong ExplicitAttributeId = CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "ExplicitAttribute");
        public static readonly ulong TheoryAttributeId = CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "TheoryAttribute");
        public static readonly ulong TestCaseAttributeId = CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "TestCaseAttribute");
        public static readonly ulong TestCaseSourceAttributeId = CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "TestCaseSourceAttribute");
    }
}
