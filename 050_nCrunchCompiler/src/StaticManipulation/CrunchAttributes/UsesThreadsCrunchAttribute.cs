/*
 * Determines how many threads a test uses from NCrunch.Framework UsesThreadsAttribute at assembly,
 * fixture or test level. Threads prefers the test value, then the fixture value, then the assembly
 * value, and defaults to 1 when none is set. ResetForFixture and ResetForTest clear the fixture
 * and test values, while the assembly value persists.
 */
#region Using directives

using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;

#endregion

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
	public class UsesThreadsCrunchAttribute : CrunchAttribute
	{
		#region Constructors

		public UsesThreadsCrunchAttribute() : base(_usesThreadsAttributeId)
		{
		}

		#endregion

		#region Fields

		public static readonly ulong _usesThreadsAttributeId = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "UsesThreadsAttribute");

		private uint? _assemblyThreads;
		private uint? _fixtureThreads;
		private uint? _memberThreads;

		#endregion

		#region Public members

		public override void ResetForFixture(CilTypeDefinition fixtureType)
		{
			base.ResetForFixture(fixtureType);
			ft = fixtureType;
			_fixtureThreads = null;
		}

		public override void ResetForTest(FrameworkTest test)
		{
			_memberThreads = null;
		}

		#endregion

		#region Properties

		public uint Threads
		{
			// For example, assembly 2 and fixture 4 with no test attribute gives 4.
			get { return _memberThreads ?? _fixtureThreads ?? _assemblyThreads ?? 1; }
		}

		#endregion

		#region Private members

		/// <summary>
		/// Reads only the first constructor argument, as an int: a negative count becomes 1, zero
		/// stays 0, and an attribute with no arguments throws.
		/// </summary>
		private uint getThreadsFromAttribute(CilCustomAttribute attribute)
		{
			foreach(CilAttributeArgument argument in attribute.GetValue().ConstructorArguments)
			{
				int count = (int)argument.Value;
				if (count < 0)
					return 1;
				return (uint)count;
			}

			throw new System.Exception("Missing thread count value from attribute constructor");
		}

		#endregion

		#region CrunchAttribute Members

		public override void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId)
		{
			if (attributeTypeId == _attributeTypeId)
				_assemblyThreads = getThreadsFromAttribute(attribute);
		}

		public override void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
		{
			// Only the first matching member attribute since the last reset is kept, whereas the
			// assembly level takes the last one.
			if (attributeTypeId == _attributeTypeId && !_memberThreads.HasValue)
				_memberThreads = getThreadsFromAttribute(attribute);
		}

		public override void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
		{
			if (attributeTypeId == _attributeTypeId && !_fixtureThreads.HasValue)
				_fixtureThreads = getThreadsFromAttribute(attribute);
		}

		#endregion
	}
}
