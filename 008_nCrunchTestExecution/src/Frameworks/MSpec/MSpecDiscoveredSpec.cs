/*
 * Holds a read-only record of one discovered MSpec specification: its TestId, its field reference,
 * the class type arguments and a display name.
 */
using nCrunch.Common;
using nCrunch.Reflection;

namespace nCrunch.TestExecution.Frameworks.MSpec
{
    internal sealed class MSpecDiscoveredSpec
    {
        private string[] _typeArguments;
        private ReflectedField _fieldReference;
        private TestId _testFixtureName;
        private string _testName;

        public MSpecDiscoveredSpec(TestId specificationName, ReflectedField fieldReference, string[] typeArguments)
        {
            FieldReference = fieldReference;
            SpecificationName = specificationName;
            // The display name comes from the id's name with parameters via
            // MSpecNamingHelper.Format, so underscores become spaces and generic arguments are
            // cut.
            TestName = MSpecNamingHelper.Format(specificationName.TestNameWithParameters);
            ClassTypeArguments = typeArguments;
        }

        public string[] ClassTypeArguments
        {
            get => _typeArguments;
            private set => _typeArguments = value;
        }

        public ReflectedField FieldReference
        {
            get => _fieldReference;
            private set => _fieldReference = value;
        }

        public TestId SpecificationName
        {
            // SpecificationName is kept in the field named _testFixtureName.
            get => _testFixtureName;
            private set => _testFixtureName = value;
        }

        public string TestName
        {
            get => _testName;
            private set => _testName = value;
        }
    }
}
