/*
 * Packs appended bits into a growing array of 32-bit words and serializes the word count followed
 * by every word.
 */
using System;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols.DataStreams;

public class PdbBitSet
{
    private int[] words;
    private int bitCount;

    public PdbBitSet()
    {
        words = new int[1];
    }

    public void AddBit(bool bit)
    {
        // Grows by one word once the next bit no longer fits; with one word and 32 bits stored,
        // the array becomes two words.
        if (words.Length * 32 < bitCount + 1)
            Array.Resize(ref words, words.Length + 1);

        var wordIndex = bitCount / 32;
        if (bit)
            words[wordIndex] = words[wordIndex] | (1 << bitCount);

        bitCount++;
    }

    public void Write(BinaryPdbWriter writer)
    {
        writer.Write(words.Length);
        for (var i = 0; i < words.Length; i++)
            writer.Write(words[i]);
    }
}
