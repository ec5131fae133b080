/*
 * Adapts a CilAssembly to the ReflectedAssembly abstraction that supplies a discovered-test
 * factory. It passes name, full name, file path and identity hash through to the wrapped assembly
 * and its module. Listing attributes, listing types and wrapping a type all throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Compiler.StaticManipulation;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Compiler.Cil.ReflectionWrapper
{
	public class WrappedCilAssembly : ReflectedAssembly
	{
		private CilAssembly _assembly;

		public WrappedCilAssembly(CilAssembly assembly)
		{
			_assembly = assembly;
		}

		public override IDiscoveredTestFactory GetDiscoveredTestFactory()
		{
            // Creates a new factory on each call, without caching one.
            return new CilDiscoveredTestFactory();
		}

		public CilAssembly UnderlyingAssembly
		{
			get
			{
				return _assembly;
			}
		}

		public override string Name
		{
			get
			{
				// Returns only the simple name, while FullName returns the whole assembly name as
				// a string.
				return _assembly.Name.Name.ToString();
			}
		}

		public override string FullName
		{
			get
			{
				return _assembly.Name.ToString();
			}
		}

		public override FilePath FilePath
		{
			get 
			{
				return _assembly.FilePath;
			}
		}

		public override IEnumerable<ReflectedAttribute> GetAttributes()
		{
			throw new NotSupportedException();
		}

		protected override ulong GetIdentityHash()
		{
			// The identity hash comes from the module rather than from the assembly object.
			return _assembly.Module.IdentityHash;
		}

		protected override IEnumerable<ReflectedType> GetTypes()
		{
			throw new NotSupportedException();
		}

		protected override ReflectedType WrapType(object underlyingType)
		{
			throw new NotSupportedException();
		}

	}
}
