/*
 * Pairs a CIL type signature with the position of its parameter, both held in read-only fields
 * fixed at construction.
 */
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Module.Gallio.Integration.ReflectionWrapper
{
  public class WrappedParameter
  {
    public readonly CilTypeSignature Signature;
    public readonly int Position;

    public WrappedParameter(CilTypeSignature signature, int position)
    {
      Signature = signature;
      Position = position;
    }
  }
}
