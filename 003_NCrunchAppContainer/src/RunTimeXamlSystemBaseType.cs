/*
 * Describes a type that is treated as a system type, holding the requested name string and the
 * reflected Type. It reports itself as a system type with no base type and derives Name from the
 * text after the last dot. Every other virtual member throws NotImplementedException, and
 * RunTimeXamlUserType overrides the ones it supports. CreateFromString and IsBindable are not
 * virtual, so they throw for user types too.
 */
using System;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml;

namespace NCrunch.AppContainer
{
    class RunTimeXamlSystemBaseType : IXamlType
    {
        /// <summary>
        /// Holds the name exactly as the provider was asked for it, which is assembly-qualified
        /// when it was reached as a base type.
        /// </summary>
        string fullName;
        Type underlyingType;
        public RunTimeXamlSystemBaseType(string fullName, Type underlyingType)
        {
            this.fullName = fullName;
            this.underlyingType = underlyingType;
        }
        public virtual bool IsSystemType { get { return true; } }

        public string FullName
        {
            get
            {
                return fullName;
            }
        }

        public string Name
        {
            get
            {
                // "Windows.UI.Xaml.Controls.Button" yields "Button"; a name with no dot is
                // returned whole.
                var dotIndex = fullName.LastIndexOf('.');
                if (dotIndex == -1)
                    return fullName;
                else
                    return fullName.Substring(dotIndex + 1);
            }
        }

        public Type UnderlyingType
        {
            get
            {
                return underlyingType;
            }
        }

        /// <summary>
        /// A null base ends the BaseType chain that user types build through the provider.
        /// </summary>
        public virtual IXamlType BaseType
        {
            get { return null; }
        }

        public virtual IXamlMember ContentProperty
        {
            get { throw new NotImplementedException(); }
        }

        public virtual IXamlMember GetMember(string name)
        {
            throw new NotImplementedException();
        }

        public virtual bool IsArray
        {
            get { throw new NotImplementedException(); }
        }

        public virtual bool IsCollection
        {
            get { throw new NotImplementedException(); }
        }

        public virtual bool IsConstructible
        {
            get { throw new NotImplementedException(); }
        }

        public virtual bool IsDictionary
        {
            get { throw new NotImplementedException(); }
        }

        public virtual bool IsMarkupExtension
        {
            get { throw new NotImplementedException(); }
        }

        public virtual IXamlType ItemType
        {
            get { throw new NotImplementedException(); }
        }

        public virtual IXamlType KeyType
        {
            get { throw new NotImplementedException(); }
        }

        public virtual object ActivateInstance()
        {
            throw new NotImplementedException();
        }

        public virtual void AddToMap(object instance, object key, object item)
        {
            throw new NotImplementedException();
        }

        public virtual void AddToVector(object instance, object item)
        {
            throw new NotImplementedException();
        }

        public virtual void RunInitializer()
        {
            throw new NotImplementedException();
        }

        public object CreateFromString(string value)
        {
            throw new NotImplementedException();
        }

        public bool IsBindable
        {
            get { throw new NotImplementedException(); }
        }
    }
}
