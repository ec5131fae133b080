/*
 * Growable list of uint positions, reused between methods: Reset sets Count to zero without
 * clearing the array.
 */
using System;

namespace nCrunch.Compiler.NewStaticManipulation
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
            // Doubles capacity when full, for example from 16 to 32 on the seventeenth Add.
            if (Count == RewritePositions.Length)
                Array.Resize(ref RewritePositions, (int)Count * 2);
            RewritePositions[Count] = position;
            ++Count;
        }
    }
}
