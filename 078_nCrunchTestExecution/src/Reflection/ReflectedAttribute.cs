/*
 * Wraps one attribute instance and resolves its type lazily, so subclasses implement only type
 * lookup, value access and reading constructor arguments.
 */
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.TestExecution.Reflection
{
    public abstract class ReflectedAttribute
    {
        private ReflectedType _attributeType;
        protected readonly ReflectedAssembly _assembly;

        protected abstract ReflectedType getAttributeType();
        public abstract object AttributeObject { get; }

        public abstract object GetPropertyValue(string propertyName);
        public abstract object GetFieldValue(string fieldName);

        public ReflectedType AttributeType
        {
            get
            {
                // getAttributeType runs once, and later reads reuse the cached type.
                if (_attributeType == null)
                    _attributeType = getAttributeType();

                return _attributeType;
            }
        }
        public abstract IEnumerable<object> GetConstructorArguments();

        public abstract IEnumerable<object> TryGetConstructorParameters();

        protected ReflectedAttribute(ReflectedAssembly assembly)
        {
            _assembly = assembly;
        }

        public bool IsOfTypeNameOrDescendedFromTypeName(string fullTypeName)
        {
            // True when any type in AttributeType.GetInheritance() has exactly this full name, so
            // an attribute derived from the named type also matches.
            return AttributeType.GetInheritance().Any(a => a.FullName == fullTypeName);
        }
    }
}
