/*
 * Checks how the MSTest module names and encodes the tests its dynamic discoverer finds: test
 * properties mapped to categories, names and display names of data rows and inherited tests, and a
 * notation kept through an encode and decode. Each test builds MSTestResolvedTest values directly,
 * with no test run, and uses one shared TestName.Factory.
 */
using nCrunch.Common;
using nCrunch.Module.MSTest.Integration;
using nCrunch.TestExecution.Reflection.Clr;
using Xunit;

namespace nCrunch.Tests.Modules.MSTest
{
    public class MSTestNamingTests
    {
        /// <summary>
        /// One factory for a project named "P.csproj" is shared by every test here.
        /// </summary>
        private static readonly TestName.Factory _factory = new TestName.Factory(new ComponentUniqueName("P.csproj"));

        /// <summary>
        /// A "Category" property in any letter case gives its bare value, any other name gives
        /// "name=value", and a null name or value gives no category.
        /// </summary>
        [Theory]
        [InlineData("Category", "Fast", "Fast")]
        [InlineData("CATEGORY", "Fast", "Fast")]
        [InlineData("Owner", "Sam", "Owner=Sam")]
        [InlineData(null, "Sam", null)]
        [InlineData("Owner", null, null)]
        public void TestPropertiesBecomeCategories(string name, string value, string expected)
        {
            Assert.Equal(expected == null ? new string[0] : new[] { expected }, MSTestDynamicDiscoverer.MapCategoryValue(name, value));
        }

        /// <summary>
        /// A data row's name carries a hash of its values, the same at discovery and at run time; an inherited test is
        /// prefixed with its declaring class.
        /// </summary>
        [Fact]
        public void DataRowsGetStableDistinctNamesAndReadableDisplayNames()
        {
            // Builds test Adds of fixture Ns.Fixture, declared on the given type, with the given
            // data row, and returns its name with parameters.
            string name(string declaringType, params object[] parameters) => new MSTestResolvedTest("Adds", "Ns.Fixture", declaringType, 1, parameters).CreateTestName(_factory, new MSTestDynamicTestEncoder()).TestNameWithParameters;

            Assert.Equal("Adds", name("Ns.Fixture"));
            Assert.Equal("Base:Adds", name("Ns.Base"));
            // A data row's name is the method name, then a number in brackets.
            Assert.Matches(@"^Adds \(\d+\)$", name("Ns.Fixture", 1, "a", null));
            Assert.Equal(name("Ns.Fixture", 1, "a", null), name("Ns.Fixture", 1, "a", null));
            Assert.NotEqual(name("Ns.Fixture", 1, "a", null), name("Ns.Fixture", 2, "a", null));
            // A row of one value and a row of the same value plus a null get different names, so
            // the count of values counts too.
            Assert.NotEqual(name("Ns.Fixture", 1), name("Ns.Fixture", 1, null));
            // Display names spell the values out: an array in square brackets, null as "(null)".
            Assert.Equal("Adds (1, [2, 3], (null))", new MSTestResolvedTest("Adds", "Ns.Fixture", "Ns.Fixture", 1, new object[] { 1, new[] { 2, 3 }, null }).CreateDisplayName());
        }

        [Fact]
        public void ANotationWithoutADataSupplierComesBackFromItsEncoding()
        {
            var encoded = new MSTestResolvedTest("Adds", "Ns.Fixture", "Ns.Fixture", 1, new object[0]) { Notation = "Cases are not reported" }.Encode(new MSTestDynamicTestEncoder());

            // Decoding resolves the encoded test against this test assembly, wrapped as a
            // ClrAssembly.
            var decoded = MSTestResolvedTest.DecodeAndResolve(new ClrAssembly(typeof(MSTestNamingTests).Assembly), encoded);

            // An empty data row gives no data supplier, but the notation still comes back.
            Assert.Null(decoded.DataSupplier);
            Assert.Equal("Cases are not reported", decoded.Notation);
        }
    }
}
