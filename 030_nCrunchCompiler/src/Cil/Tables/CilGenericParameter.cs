/*
 * Wraps the address of one metadata table row in a small value type.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public struct CilGenericParameter
    {
        /// <summary>
        /// Set only by the constructor, so a default struct holds a default address.
        /// </summary>
        private CilAddress _rowAddress;

        public CilGenericParameter(CilAddress rowAddress, uint tableRowIndex)
        {
            this._rowAddress = rowAddress;
        }
    }
}
