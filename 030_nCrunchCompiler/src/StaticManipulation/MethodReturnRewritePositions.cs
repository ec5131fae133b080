/*
 * Collects return rewrite positions in a buffer reused across methods: Reset sets Count to zero
 * but keeps the array, and Add doubles the capacity when it is full, from 16 to 32 to 64.
 */
namespace nCrunch.Compiler.StaticManipulation
{
    public class MethodReturnRewritePositions
    {
        public uint Count;
        public uint[] RewritePositions;

        public MethodReturnRewritePositions()
        {
            RewritePositions = new uint[16];
        }

        public void Reset()
        {
            Count = 0;
        }

        public void Add(uint position)
        {
            if (Count == RewritePositions.Length)
                System.Array.Resize(ref RewritePositions, (int)Count*2);

            RewritePositions[Count] = position;
            Count++;
        }
    }
}
