/*
 * Holds the fully qualified type names of eight NUnit framework attribute classes as string
 * constants.
 */
namespace nCrunch.Module.NUnit.Integration
{
    public static class NUnitAttributeNames
    {
        /// <summary>
        /// Being const, each value is copied into every assembly that references it at compile
        /// time, so an edited name reaches those assemblies only after they are recompiled.
        /// </summary>
        public const string CategoryAttribute = @"NUnit.Framework.CategoryAttribute";
        public const string TestAttribute = @"NUnit.Framework.TestAttribute";
        public const string TestFixtureAttribute = @"NUnit.Framework.TestFixtureAttribute";
        public const string IgnoreAttribute = @"NUnit.Framework.IgnoreAttribute";
        public const string ExplicitAttribute = @"NUnit.Framework.ExplicitAttribute";
        public const string TheoryAttribute = @"NUnit.Framework.TheoryAttribute";
        public const string TestCaseAttribute = @"NUnit.Framework.TestCaseAttribute";
        public const string TestCaseSourceAttribute = @"NUnit.Framework.TestCaseSourceAttribute";
    }
}
