namespace TellMeCosmetics.Predict;

/// <summary>
/// Reproduces the seeded System.Random subtractive generator, so one seed always gives the same
/// sequence.
/// </summary>
public sealed class NetRandom
{
    private const int MBIG = int.MaxValue;  // 0x7fffffff
    private const int MSEED = 161803398;

    internal int _inext;
    internal int _inextp;
    internal readonly int[] _seedArray = new int[56];

    public NetRandom(int seed)
    {
        // int.MinValue has no positive Abs, so it maps to int.MaxValue instead of throwing.
        int num1 = 161803398 - (seed == int.MinValue ? int.MaxValue : Math.Abs(seed));
        int num2 = 1;
        this._seedArray[55] = num1;
        for (int index = 1; index < 55; ++index)
        {
            // Stepping by 21 modulo 55 fills indices 1..54 in scattered order.
            int num3 = 21 * index % 55;
            this._seedArray[num3] = num2;
            num2 = num1 - num2;
            if (num2 < 0)
                num2 += int.MaxValue;
            num1 = this._seedArray[num3];
        }
        for (int index1 = 1; index1 < 5; ++index1)
        {
            for (int index2 = 1; index2 < 56; ++index2)
            {
                this._seedArray[index2] -= this._seedArray[1 + (index2 + 30) % 55];
                if (this._seedArray[index2] < 0)
                    this._seedArray[index2] += int.MaxValue;
            }
        }
        this._inext = 0;
        // _inextp starts 21 ahead. Both wrap from 55 back to 1, so index 0 is never read.
        this._inextp = 21;
    }

    /// <summary>
    /// Copies into this instance's own array, which throws if seedArray holds more than 56 values.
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
        int v = this._seedArray[this._inext] - this._seedArray[this._inextp];
        // Keeps samples below int.MaxValue so Sample stays in [0, 1).
        if (v == int.MaxValue)
            --v;
        if (v < 0)
            v += int.MaxValue;
        this._seedArray[this._inext] = v;
        return v;
    }

    private double Sample()
    {
        return (double)this.InternalSample() * (1.0 / 2147483647.0);
    }

    public int Next() => this.InternalSample();
    public double NextDouble() => this.Sample();

    public int Next(int maxValue)
    {
        if (maxValue < 0)
            throw new ArgumentOutOfRangeException(nameof(maxValue));
        return (int)(this.Sample() * maxValue);
    }

    public int Next(int minValue, int maxValue)
    {
        if (minValue > maxValue)
            throw new ArgumentOutOfRangeException(nameof(minValue));
        long num = maxValue - (long)minValue;
        if (num <= int.MaxValue)
        {
            return (int)(this.Sample() * num) + minValue;
        }
        int num1 = this.InternalSample();
        if (this.InternalSample() % 2 == 0)
            num1 = -num1;
        return (int)((long)((num1 + (double)int.MaxValue - 1.0) / (4.294967294E+09 - 1.0) * num) + minValue);
    }
}
