/*
 * Turns the MSTest attribute type names from an MSTestNames set into numeric type ids. Each id is
 * computed once, in the constructor, by splitting the full name at its last dot into a namespace
 * part and a short name and passing both to the caller's resolver; the results are exposed as
 * readonly fields.
 */
using System;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSTest.Integration
{
	public class MSTestAttributeIds
	{
		/// <summary>
		/// Called only while the constructor runs; it is stored so getTypeId can reach it.
		/// </summary>
		private Func<string, string, ulong> _idResolver;
		public readonly ulong TestClass;
		public readonly ulong Ignore;
		public readonly ulong TestMethod;
		public readonly ulong DataTestMethod;
		public readonly ulong DynamicData;
		public readonly ulong Category;
		public readonly ulong Description;
		public readonly ulong TestProperty;
		public readonly ulong DataRow;
		public readonly ulong ITestDataSource;

		public MSTestAttributeIds(MSTestNames names, Func<string, string, ulong> idResolver)
		{
			_idResolver = idResolver;
			TestClass = getTypeId(names.TestClass);
			Ignore = getTypeId(names.Ignore);
			TestMethod = getTypeId(names.TestMethod);
			DataTestMethod = getTypeId(names.DataTestMethod);
			DynamicData = getTypeId(names.DynamicData);
			Category = getTypeId(names.TestCategoryBase);
			Description = getTypeId(names.Description);
			TestProperty = getTypeId(names.TestProperty);
			DataRow = getTypeId(names.DataRow);
			ITestDataSource = getTypeId(names.ITestDataSource);
		}

		private ulong getTypeId(string fullTypeName)
		{
			// The split happens at the last dot, so "Ns.Sub.Foo" is resolved as ("Ns.Sub", "Foo").
			int posOfLastDot = fullTypeName.LastIndexOf('.');

			// A name with no dot gives id 0 and never reaches the resolver.
			if (posOfLastDot < 0)
				return 0;

			return _idResolver(fullTypeName.Substring(0, posOfLastDot), fullTypeName.Substring(posOfLastDot + 1));
		}
	}
}
