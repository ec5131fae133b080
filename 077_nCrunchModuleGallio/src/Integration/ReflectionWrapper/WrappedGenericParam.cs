/*
 * Pairs a CIL generic parameter with its position, both held in read-only fields fixed at
 * construction.
 */
using nCrunch.Compiler.Cil.Tables;

namespace nCrunch.Module.Gallio.Integration.ReflectionWrapper
{
  public class WrappedGenericParam
  {
    public readonly CilGenericParam Param;
    public readonly int Position;

    public WrappedGenericParam(CilGenericParam param, int position)
    {
      Param = param;
      Position = position;
    }
  }
}
