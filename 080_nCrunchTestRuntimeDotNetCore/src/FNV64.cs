using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("nCrunch.Tests")]

namespace nCrunch.TestRuntime.DotNetCore
{
    internal static class Fnv
    {
        public const ulong FNV_64_OFFSET_BASIS = 14695981039346656037;
        public const ulong FNV_64_PRIME = 1099511628211;
    }

    /// <summary>
    /// 64-bit FNV-1a over bytes, seeded by the caller. Numbers are hashed as their little-endian
    /// bytes and strings as UTF-16 code units, low byte first.
    /// </summary>
    internal struct FNV64
    {
        public ulong Value;

        public FNV64(ulong seed)
        {
            Value = seed;
        }

        public void AddToHash(byte value)
        {
            Value = (Value ^ value) * Fnv.FNV_64_PRIME;
        }

        public void AddToHash(byte[] data, int count)
        {
            for (var i = 0; i < count; i++)
                Value = (Value ^ data[i]) * Fnv.FNV_64_PRIME;
        }

        public void AddToHash(ulong value)
        {
            for (var i = 0; i < 8; i++)
            {
                AddToHash((byte) value);
                value >>= 8;
            }
        }

        public void AddToHash(string value)
        {
            if (value == null)
                return;

            foreach (var character in value)
            {
                AddToHash((byte) character);
                AddToHash((byte) (character >> 8));
            }
        }
    }
}
