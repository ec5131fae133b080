/*
 * Wraps an MSpec context object and reads its properties by name through the base class's
 * getPropertyValue.
 */
namespace nCrunch.TestExecution.Frameworks.MSpec
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;

	public class ReflectedContext : ReflectedMSpecType
	{
		public ReflectedContext(object target)
			: base(target)
		{
		}

		public string FullName
		{
			get { return (string) getPropertyValue("FullName"); }
		}

		public int SpecificationCount
		{
			// The value is only treated as a non-generic IEnumerable, so each element is
			// enumerated to count it.
			get { return ((IEnumerable) getPropertyValue("Specifications")).Cast<object>().Count(); }
		}

		public static Type ContextType
		{
			// The type is looked up again on every access.
			get { return global::MSpecAssemblyLocator.GetMSpecAssembly().GetType("Machine.Specifications.Context"); }
		}
	}
}
