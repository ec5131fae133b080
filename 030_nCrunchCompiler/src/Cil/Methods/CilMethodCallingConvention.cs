using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Methods
{
    /// <summary>
    /// Values 0x0 to 0x5 are exclusive kinds in the low bits. Generic, HasThis and ExplicitThis are
    /// flags OR'd onto a kind. For example, a generic instance method with the default convention
    /// is 0x30.
    /// </summary>
    public enum CilCallingConvention : byte
    {
        Default = 0x0, // 					Default managed calling convention.
        C = 0x1, // 						Unmanaged cdecl calling convention
        StdCall = 0x2, // 					Unmanaged stdcall calling convention
        ThisCall = 0x3, // 					Unmanaged thiscall calling convention
        FastCall = 0x4, // 					Unmanaged fastcall calling convention
        VarArg = 0x5, // 					Variable parameters, for managed code only.
        Field = 0x6, // 					Field signature.
        Generic = 0x10, // 					Generic method, which has type parameters.      
        HasThis = 0x20, // 					An instance method that has a managed 'this' passed as the first argument. This flag cannot be set for a static method.
        ExplicitThis = 0x40 // 					An instance method that has a managed 'this' scoped instance passed as the first argument. However this time it's not
        // 					a copy of the reference that is passed, but rather the address of the reference, to allow the implementation 
        // 					code to modify the reference pointing to the instance if needs be. This flag cannot be set for a static method.
    }
}
