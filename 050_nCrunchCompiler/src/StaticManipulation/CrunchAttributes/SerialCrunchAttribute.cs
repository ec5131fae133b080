/*
 * Decides whether a test is marked serial by NCrunch.Framework SerialAttribute at assembly,
 * fixture or test level. The assembly flag is set once and never cleared, while ResetForFixture
 * clears the fixture flag. ResetForTest combines the two flags into IsSerial. Member-level
 * attributes can then only turn IsSerial on, so they must be extracted after ResetForTest.
 */
#region Using directives

using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;

#endregion

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
	public class SerialCrunchAttribute : CrunchAttribute
	{
		#region Constructors

		public SerialCrunchAttribute() : base(_serialAttributeId)
		{
		}

		#endregion

		#region Fields

		protected static readonly ulong _serialAttributeId = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "SerialAttribute");

		private bool _assemblyIsSerial;
		private bool _fixtureIsSerial;

		#endregion

		#region Public members

		public override void ResetForTest(FrameworkTest test)
		{
			base.ResetForTest(test);
			// This is recomputed for every test, which also discards a member-level true left over
			// from the previous test.
			IsSerial = _assemblyIsSerial || _fixtureIsSerial;
		}

		public override void ResetForFixture(CilTypeDefinition fixtureType)
		{
			base.ResetForFixture(fixtureType);
			_fixtureIsSerial = false;
		}

		#endregion

		#region Properties

		public bool IsSerial { get; private set; }

		#endregion

		#region CrunchAttribute Members

		public override void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId)
		{
			if (attributeTypeId == _serialAttributeId)
				_assemblyIsSerial = true;
		}

		public override void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
		{
			if (attributeTypeId == _serialAttributeId)
				IsSerial = true;
		}

		public override void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
		{
			if (attributeTypeId == _serialAttributeId)
				_fixtureIsSerial = true;
		}

		#endregion
	}
}
