/*
 * Holds what discovery found for one specification field: the field, its context type, tags, an
 * optional simplified behavior type name and a lambda method. It turns these into a TestName on
 * request.
 */
using nCrunch.Common;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSpec.Integration
{
	public class MSpecDiscoveredSpec
    {
        private ReflectedType _contextType;
        private string _simplifiedBehaviorTypeName;

        public MSpecDiscoveredSpec(ReflectedField applicableField, ReflectedType contextType,
                                   string simplifiedBehaviorTypeName, string[] tags, ReflectedMethod applicableLambdaMethod)
        {
            this.ApplicableField = applicableField;
            this.Tags = tags;
            _simplifiedBehaviorTypeName = simplifiedBehaviorTypeName;
            _contextType = contextType;

		   	ApplicableLambdaMethod = applicableLambdaMethod;
        }

        public string[] Tags { get; private set; }

        public ReflectedField ApplicableField { get; private set; }

			public ReflectedMethod ApplicableLambdaMethod { get; private set; }

        public TestName GetTestName(TestName.Factory factory)
        {
            // With no behavior name, the name is built from the field and context type alone. When
            // a behavior name is given, it is passed as an extra part of the name.
            if (_simplifiedBehaviorTypeName == null)
                return this.ApplicableField.GetTestName(_contextType, factory);

            return this.ApplicableField.GetTestName(_contextType, _simplifiedBehaviorTypeName, factory);
        }
    }
}
