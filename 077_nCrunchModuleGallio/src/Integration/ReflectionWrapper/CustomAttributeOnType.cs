/*
 * Pairs a CIL custom attribute with the wrapped type it is declared on, using two public mutable
 * fields set by the constructor.
 */
using nCrunch.Compiler.Cil.CustomAttributes;
using Gallio.Common.Reflection.Impl;

namespace nCrunch.Module.Gallio.Integration.ReflectionWrapper
{
	public class CustomAttributeOnType
	{
		#region Constructors
		public CustomAttributeOnType(CilCustomAttribute attribute, StaticDeclaredTypeWrapper type)
		{
			Attribute = attribute;
			Type = type;
		}
		#endregion

		public CilCustomAttribute Attribute;

		public StaticDeclaredTypeWrapper Type;
	}
}
