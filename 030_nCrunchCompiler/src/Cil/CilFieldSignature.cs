/*
 * Holds a field signature's CilAddress in a struct whose one field is set once, at construction.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil {
    public struct CilFieldSignature {
        readonly CilAddress signatureAddress;
        public CilFieldSignature(CilAddress signatureAddress) {
            this.signatureAddress = signatureAddress;
        }
    }
}
