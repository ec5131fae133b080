/*
 * Holds CLR reflection logic shared by member wrappers. A factory picks the wrapper for a
 * MemberInfo, and helpers read a member's value and its own attributes. Another helper collects
 * values from matching attributes on the member and, optionally, on its declaring type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common;

namespace nCrunch.TestExecution.Reflection.Clr
{
	public class ClrMember
	{
	    private readonly MemberInfo _clrMember;
		private ReflectedAssembly _assembly;

	    /// <summary>
	    /// MethodBase covers both methods and constructors. Properties, events and any other member
	    /// kinds end in the exception below.
	    /// </summary>
	    public static ReflectedMember CreateFromClrMember(ReflectedAssembly assembly, MemberInfo clrMember)
	    {
		    if (clrMember is MethodBase)
			    return new ClrMethod(assembly, (MethodBase) clrMember);

		    if (clrMember is FieldInfo)
			    return new ClrField(assembly, (FieldInfo) clrMember);

		    throw new Exception("Unknown type: " + clrMember.GetType().FullName);
	    }

	    public ClrMember(ReflectedAssembly assembly, MemberInfo clrMember)
	    {
		    _assembly = assembly;
		    _clrMember = clrMember;
	    }

	    /// <summary>
	    /// Properties are read with an empty index array, so only non-indexed properties work.
	    /// Members that are neither property nor field throw NotSupportedException.
	    /// </summary>
	    public object GetValue(object instance)
		{
			var propertyInfo = _clrMember as PropertyInfo;
			if (propertyInfo == null)
			{
				var fieldInfo = _clrMember as FieldInfo;
				if (fieldInfo == null)
					throw new NotSupportedException();
				return fieldInfo.GetValue(instance);
			}
			return propertyInfo.GetValue(instance, new object[] { });
		}

		public ReflectedType DeclaringType => _assembly.GetWrappedType(_clrMember.DeclaringType);

	    public IList<ReflectedAttribute> GetAttributesWithoutInheritance() => _clrMember.GetCustomAttributes(false).Select(m => new ClrAttribute(_assembly, (Attribute) m)).Cast<ReflectedAttribute>().ToArray();
		public IList<T> GetValuesFromNamedAttribute<T>(string attributeTypeName, Func<ReflectedAttribute, IEnumerable<T>> getValueFunc) => 
			GetValuesFromNamedClrAttribute(_clrMember, _assembly, attributeTypeName, getValueFunc);

		/// <summary>
		/// Values from the member's own attributes, inherited ones included, come first, then
		/// values from the declaring type's attributes. Results are concatenated in that order with
		/// duplicates kept, and with no match the list is empty.
		/// </summary>
		public static IList<T> GetValuesFromNamedClrAttribute<T>(MemberInfo clrMember, ReflectedAssembly assembly, string attributeTypeName, Func<ReflectedAttribute, IEnumerable<T>> getValueFunc, bool includeDeclaringType = true)
		{
			var result = new List<T>();
			foreach (var attribute in clrMember.GetCustomAttributes(true))
			{
				if (attribute.IsAttributeOfType(attributeTypeName))
				{
					result.AddRange(getValueFunc(new ClrAttribute(assembly, (Attribute)attribute)));
				}
			}

			if (includeDeclaringType)
			{
				foreach (var attribute in ExecutionPlatform.GetCustomAttributes(clrMember.DeclaringType, true))
				{
					if (attribute.IsAttributeOfType(attributeTypeName))
					{
						result.AddRange(getValueFunc(new ClrAttribute(assembly, attribute)));
					}
				}
			}

			return result;
		}
	}
}
