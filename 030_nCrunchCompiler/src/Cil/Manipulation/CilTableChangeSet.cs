/*
 * Holds one new-row data buffer per metadata table id, in 56 slots.
 */
namespace nCrunch.Compiler.Cil.Manipulation
{
    public class CilTableChangeSet
    {
        public CilManipulationBuffer[] NewRowDataByTable = new CilManipulationBuffer[56];
    }
}
