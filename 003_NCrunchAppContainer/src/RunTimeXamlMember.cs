/*
 * Exposes one public property of a type as an IXamlMember. The constructor looks the property up
 * by name, Type resolves its property type through the provider by full name, and GetValue and
 * SetValue go through the stored PropertyInfo. Members never report being attachable or dependency
 * properties.
 */
using System;
using Windows.UI.Xaml.Markup;
using System.Reflection;

namespace NCrunch.AppContainer
{
    class RunTimeXamlMember : IXamlMember
    {
        RunTimeXamlInfoProvider provider;
        string name;
        Type type;
        PropertyInfo propertyInfo;

        public RunTimeXamlMember(RunTimeXamlInfoProvider provider, string name, Type type)
        {
            this.name = name;
            this.type = type;
            this.provider = provider;
            // GetProperty gives null when no public property has this name; Type then returns null
            // and GetValue and SetValue throw InvalidOperationException.
            propertyInfo = this.type.GetProperty(this.name);
        }
        public string Name
        {
            get
            {
                return name;

            }
        }

        public IXamlType Type
        {
            get
            {
                return propertyInfo==null ? null : provider.GetXamlTypeByFullName(propertyInfo.PropertyType.FullName);
            }
        }

        public IXamlType TargetType
        {
            get { throw new NotImplementedException("TargetType");}
        }

        public bool IsAttachable
        {
            get { return false; }
        }

        public bool IsDependencyProperty
        {
            get { return false; }
        }

        public bool IsReadOnly
        {
            // A property is read-only only when it exists, can be read and has no setter.
            get { return propertyInfo != null && propertyInfo.CanRead && !propertyInfo.CanWrite; }
        }

        public object GetValue(object instance)
        {
            if (propertyInfo != null && propertyInfo.CanRead)
            {
                return propertyInfo.GetValue(instance, null);
            }
            throw new InvalidOperationException("GetValue");
        }

        public void SetValue(object instance, object value)
        {
            if (propertyInfo != null && propertyInfo.CanWrite)
            {
                Type propertyType = propertyInfo.PropertyType;
                if (propertyType.IsEnum)
                {
                    // An incoming value is turned into the property's enum type by name, so a
                    // value of 1 becomes the member whose value is 1; a value matching no member
                    // leaves name null and makes Enum.Parse throw.
                    string name = propertyType.GetEnumName(value);
                    value = Enum.Parse(propertyType, name);
                }
                propertyInfo.SetValue(instance, value, null);
            }
            else
                throw new InvalidOperationException("SetValue");
        }
    }
}
