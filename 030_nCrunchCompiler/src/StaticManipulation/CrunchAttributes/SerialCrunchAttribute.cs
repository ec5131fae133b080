/*
 * Decides whether a test runs serially from NCrunch.Framework's SerialAttribute on the assembly,
 * fixture or member. Assembly and fixture marks are combined into IsSerial at each ResetForTest,
 * and a member mark then sets it directly. Type extraction must therefore precede the test reset
 * for a fixture mark to count.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.StaticManipulation.CrunchAttributes
{
    public class SerialCrunchAttribute : CrunchAttribute
    {
        protected static readonly ulong _serialAttributeId = CilTypeIdGenerator.GenerateTypeId("NCrunch.Framework", "SerialAttribute");
        private bool _assemblyIsSerial;
        private bool _fixtureIsSerial;

        public SerialCrunchAttribute() : base(_serialAttributeId)
        {
        }

        public bool IsSerial { get; private set; }

        public override void ResetForTest(FrameworkTest test)
        {
            base.ResetForTest(test);
            // Any mark on the assembly or fixture makes every test under it serial; the assembly
            // flag is never cleared.
            IsSerial = _assemblyIsSerial || _fixtureIsSerial;
        }

        public override void ResetForFixture(CilTypeDefinition fixtureType)
        {
            base.ResetForFixture(fixtureType);
            _fixtureIsSerial = false;
        }

        public override void ExtractAssemblyLevelAttributeData(CilAssembly assembly, CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId != _serialAttributeId)
                return;

            _assemblyIsSerial = true;
        }

        public override void ExtractMemberLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId != _serialAttributeId)
                return;

            // Sets the result directly, because the assembly and fixture marks were already folded
            // in at reset.
            IsSerial = true;
        }

        public override void ExtractTypeLevelAttributeData(CilCustomAttribute attribute, ulong attributeTypeId)
        {
            if (attributeTypeId != _serialAttributeId)
                return;

            _fixtureIsSerial = true;
        }
    }
}
