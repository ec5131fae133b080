/*
 * Resolves XAML type names to IXamlType objects and member names to IXamlMember objects by
 * reflection, and keeps each successful result in one of two per-instance dictionaries.
 * GetXamlTypeByFullName checks its cache first and otherwise calls CreateXamlType. That method
 * tries Type.GetType, then retries with TypeResolver, which probes the Windows.UI.Xaml runtime and
 * then each user assembly. A resolved type whose full name starts with Windows.UI.Xaml,
 * Windows.Foundation or System becomes a system type; any other becomes a user type whose base
 * type is resolved recursively through the same cache. Failed lookups are not stored, so they are
 * retried on every call.
 */
using System;
using System.Collections.Generic;
using Windows.UI.Xaml.Markup;
using System.Reflection;
using System.Globalization;

namespace NCrunch.AppContainer
{
    [CLSCompliant(false)]
    public class RunTimeXamlInfoProvider
    {
        /// <summary>
        /// Assembly names that TypeResolver appends to a bare type name; the constructor rejects
        /// null.
        /// </summary>
        HashSet<string> userAssemblies;
        /// <summary>
        /// Keyed by the exact string requested, so one type asked for by full name and by
        /// assembly-qualified name gets two entries.
        /// </summary>
        Dictionary<string, IXamlType> xamlTypeCache = new Dictionary<string, IXamlType>();
        Dictionary<string, IXamlMember> xamlMemberCache = new Dictionary<string, IXamlMember>();
        public RunTimeXamlInfoProvider(HashSet<string> userAssemblies)
        {
            if (userAssemblies == null)
                throw new ArgumentNullException("userAssenblies");
            this.userAssemblies = userAssemblies;
        }

        public IXamlType GetXamlTypeByFullName(string typeFullName)
        {
            if (string.IsNullOrEmpty(typeFullName))
                return null;
            IXamlType xamlType = null;
            bool cached =xamlTypeCache.TryGetValue(typeFullName, out xamlType);
            if (!cached)
            {
                xamlType = CreateXamlType(typeFullName);
                if (xamlType != null)
                {
                    xamlTypeCache.Add(typeFullName, xamlType);
                }
            }
            return xamlType;
        }

        public IXamlMember GetMemberByName(Type type, string memberName)
        {
            if (string.IsNullOrEmpty(memberName))
                return null;
            // Prefixing the assembly-qualified type name, as in "Ns.Foo, Asm|Text", keeps
            // same-named members of different types apart; a null type gives the bare name, but
            // CreateXamlMember returns null then, so nothing is cached.
            string cacheKey = type == null ? memberName : type.AssemblyQualifiedName + "|" + memberName;
            IXamlMember xamlMember = null;
            bool cached = xamlMemberCache.TryGetValue(cacheKey, out xamlMember);
            if (!cached)
            {
                xamlMember = CreateXamlMember(type, memberName);
                if (xamlMember != null)
                {
                    xamlMemberCache.Add(cacheKey, xamlMember);
                }
            }
            return xamlMember;
        }

        private IXamlType CreateXamlType(string typeFullName)
        {
            var resolvedType = Type.GetType(typeFullName);
            if (resolvedType == null)
            {
                // The second try hands each name part to TypeResolver, so names that lack an
                // assembly can still be found in the XAML runtime or the user assemblies.
                resolvedType = Type.GetType(typeFullName, null, this.TypeResolver);
            }
            if (resolvedType == null)
            {
                return null;
            }
            if (IsSystemType(resolvedType))
            {
                return new RunTimeXamlSystemBaseType(typeFullName, resolvedType);
            }
            else
            {
                // The base is requested by assembly-qualified name, so the chain is built and
                // cached up to the first system type; a base that cannot be resolved leaves
                // BaseType null.
                return new RunTimeXamlUserType(this, typeFullName, resolvedType, resolvedType.BaseType == null ? null : GetXamlTypeByFullName(resolvedType.BaseType.AssemblyQualifiedName));
            }
        }

        private System.Type TypeResolver(System.Reflection.Assembly assembly, string typeName, bool caseSensitive)
        {
            Type type;
            try
            {
                // Exceptions are swallowed so a failed probe falls through to the user assemblies.
                type = Type.GetType(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, Windows.UI.Xaml, ContentType=WindowsRuntime", typeName));
                if (null != type)
                    return type;
            }
            catch (Exception)
            {
            }
            // The first assembly that yields the type wins, in HashSet enumeration order.
            foreach (var userAssembly in userAssemblies)
            {
                try
                {
                    type = Type.GetType(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, {1}", typeName, userAssembly));
                    if (type != null)
                        return type;
                }
                catch (Exception)
                {
                }
            }
            return null;

        }

        private IXamlMember CreateXamlMember(Type type, string longMemberName)
        {
            if (type == null || string.IsNullOrEmpty(longMemberName))
                return null;
            return new RunTimeXamlMember(this, longMemberName, type);
        }

        private bool IsSystemType(Type resolvedType)
        {
            string fullName = resolvedType.FullName;
            // Prefix tests ignore case, and "System" matches any name that begins with those
            // letters.
            return fullName.StartsWith("Windows.UI.Xaml", StringComparison.InvariantCultureIgnoreCase) ||
                fullName.StartsWith("Windows.Foundation", StringComparison.InvariantCultureIgnoreCase) ||
                fullName.StartsWith("System", StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
