/*
 * Checks that NetRandom draws the same values as System.Random for seed zero, a negative seed,
 * both int extremes and one more seed, over 200 rounds. Each round calls Next, NextDouble and both
 * bounded forms in the same order on both generators, so any drift in internal state shows up in a
 * later comparison.
 */
using TellMeCosmetics.Predict;
using Xunit;

namespace Tests;

public class NetRandomTests
{
    // The predictions rest on NetRandom drawing what .NET's seeded Random draws, whatever the seed.
    [Theory]
    [InlineData(0)]
    [InlineData(1187)]
    [InlineData(-987654321)]
    [InlineData(int.MaxValue)]
    [InlineData(int.MinValue)]
    public void SameSequenceAsSystemRandom(int seed)
    {
        var expected = new Random(seed);
        var actual = new NetRandom(seed);
        for (int i = 0; i < 200; i++)
        {
            Assert.Equal(expected.Next(), actual.Next());
            Assert.Equal(expected.NextDouble(), actual.NextDouble());
            Assert.Equal(expected.Next(i + 1), actual.Next(i + 1));
            Assert.Equal(expected.Next(-i, 3 * i), actual.Next(-i, 3 * i));
            // This range is wider than int.MaxValue, so it tests spans that do not fit in an int.
            Assert.Equal(expected.Next(int.MinValue + i, int.MaxValue - i), actual.Next(int.MinValue + i, int.MaxValue - i));
        }
    }
}
