/*
 * Keeps the GUID named StateMachineHoistedLocalScopes in one shared static field for lookups.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Portable
{
    public static class CilPortableCustomDebugInfoTypes
    {
        public static CilGuid StateMachineHoistedLocalScopes = new CilGuid("{6DA9A61E-F8C7-4874-BE62-68BC5630DF71}");
    }
}
