/*
 * Combines the hash codes of any number of objects into one int with FNV-style xor-then-multiply
 * steps.
 */
namespace nCrunch.Client.TestPipeline
{
  public static class FNVHasher
  {
    public static readonly int OffsetBasis = -2128831035;
    public static readonly int Prime = 16777619;

    public static int CreateHash(params object[] objs)
    {
      int hash = FNVHasher.OffsetBasis;
      for (int index = 0; index < objs.Length; index++)
      {
        object obj = objs[index];
        // Null arguments are skipped and leave the hash unchanged.
        if (obj != null)
          hash = (hash ^ obj.GetHashCode()) * FNVHasher.Prime;
      }
      return hash;
    }
  }
}
