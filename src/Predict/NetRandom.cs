/*
 * Uses the same subtractive algorithm and constants as .NET's seeded System.Random, so a given
 * seed yields the same sequence. The constructor fills a 55-slot table from the seed and mixes it
 * in four passes. Every draw then goes through InternalSample, which overwrites one table slot
 * each time, so the order of calls fixes all later values.
 */
namespace TellMeCosmetics.Predict;

public sealed class NetRandom
{
    private const int MBIG = int.MaxValue;  // 0x7fffffff
    private const int MSEED = 161803398;

    /// <summary>
    /// The two cursors start 21 apart, cycle through 1..55 and skip slot 0.
    /// </summary>
    internal int _inext;
    internal int _inextp;
    internal readonly int[] _seedArray = new int[56];

    public NetRandom(int seed)
    {
        // int.MinValue is mapped to int.MaxValue because Math.Abs would throw on it.
        int stored = MSEED - (seed == int.MinValue ? int.MaxValue : Math.Abs(seed));
        int toStore = 1;
        this._seedArray[55] = stored;
        for (int index = 1; index < 55; ++index)
        {
            // Since 21 and 55 are coprime, index 1..54 reaches each of slots 1..54 exactly once,
            // and slot 55 is set above.
            int slot = 21 * index % 55;
            this._seedArray[slot] = toStore;
            toStore = stored - toStore;
            if (toStore < 0)
                toStore += MBIG;
            stored = this._seedArray[slot];
        }
        // Each pass subtracts the entry 31 places ahead (wrapping within 1..55) and folds
        // negatives back into range.
        for (int pass = 1; pass < 5; ++pass)
        {
            for (int i = 1; i < 56; ++i)
            {
                this._seedArray[i] -= this._seedArray[1 + (i + 30) % 55];
                if (this._seedArray[i] < 0)
                    this._seedArray[i] += MBIG;
            }
        }
        this._inext = 0;
        this._inextp = 21;
    }

    /// <summary>
    /// Copies existing state so a generator can resume from the same point.
    /// </summary>
    internal NetRandom(int[] seedArray, int inext, int inextp)
    {
        seedArray.CopyTo(this._seedArray, 0);
        this._inext = inext;
        this._inextp = inextp;
    }

    private int InternalSample()
    {
        if (++this._inext >= 56)
            this._inext = 1;
        if (++this._inextp >= 56)
            this._inextp = 1;
        // The difference is folded into 0..MBIG-1 and written back, which advances the table.
        int v = this._seedArray[this._inext] - this._seedArray[this._inextp];
        if (v == MBIG)
            --v;
        if (v < 0)
            v += MBIG;
        this._seedArray[this._inext] = v;
        return v;
    }

    private double Sample()
    {
        // The result lies in [0, 1).
        return this.InternalSample() * (1.0 / MBIG);
    }

    public int Next() => this.InternalSample();
    public double NextDouble() => this.Sample();

    public int Next(int maxValue)
    {
        if (maxValue < 0)
            throw new ArgumentOutOfRangeException(nameof(maxValue));
        // A maxValue of 0 always gives 0.
        return (int)(this.Sample() * maxValue);
    }

    public int Next(int minValue, int maxValue)
    {
        if (minValue > maxValue)
            throw new ArgumentOutOfRangeException(nameof(minValue));
        // Long arithmetic avoids overflow; for example, min -10 and max 10 give a range of 20 and
        // a result from -10 to 9.
        long range = maxValue - (long)minValue;
        if (range <= int.MaxValue)
        {
            return (int)(this.Sample() * range) + minValue;
        }
        // A range wider than int.MaxValue uses two samples, with the second one's parity setting
        // the sign.
        int sample = this.InternalSample();
        if (this.InternalSample() % 2 == 0)
            sample = -sample;
        return (int)((long)((sample + (double)int.MaxValue - 1.0) / (4.294967294E+09 - 1.0) * range) + minValue);
    }
}
