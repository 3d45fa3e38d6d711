using System;

namespace TellMeCosmetics.Predict;

// Pure C# port of UnityEngine.Random (xorshift128), so we are able to predict what the game will generate.
// Seeding identically produces the exact same sequence of numbers each time.
public sealed class UnityRandom
{
    internal uint s0, s1, s2, s3;

    public UnityRandom(int seed)
    {
        // The unchecked cast keeps the seed's bit pattern, so -1 becomes 0xFFFFFFFF and negative
        // seeds are accepted.
        this.s0 = unchecked((uint)seed);
        // Each word is the previous one times 1812433253 plus 1; seed 0 gives s1 = 1 and s2 =
        // 1812433254.
        this.s1 = this.s0 * 1812433253 + 1;
        this.s2 = this.s1 * 1812433253 + 1;
        this.s3 = this.s2 * 1812433253 + 1;
    }

    // xorshift128 step
    private uint NextUInt()
    {
        unchecked
        {
            // tmp holds the old s0, which the word shift below overwrites.
            uint tmp = this.s0 ^ (this.s0 << 11);
            this.s0 = this.s1;
            this.s1 = this.s2;
            this.s2 = this.s3;
            this.s3 = (this.s3 ^ (this.s3 >> 19)) ^ (tmp ^ (tmp >> 8));
            return this.s3;
        }
    }

    // Low 23 bits divided by 2^23 - 1, so 0 and 1 are both included.
    public float Value => (NextUInt() & 0x7FFFFF) / (float)((1 << 23) - 1);
}
