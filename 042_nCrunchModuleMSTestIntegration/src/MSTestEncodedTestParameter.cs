/*
 * Holds a test parameter as two strings, a type name and a value.
 */
namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestEncodedTestParameter
    {        
        public string TypeName { get; set; }
        public string Value { get; set; }        
    }
}
