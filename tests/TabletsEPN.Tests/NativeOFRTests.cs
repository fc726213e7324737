/*
 * Tests NativeOFR against the native filter. Each test rewrites or removes OfflineReputation.txt
 * through Configure, which then builds a fresh NativeOFR and loads its settings. The tests then
 * check md5 lookups or the bit positions reported for one key.
 */
using System;
using System.IO;
using System.Linq;
using WeldeVel.BloomFilterWrapper;
using Xunit;

// One class, so that the tests of the one native filter never run in parallel.
public class NativeOFRTests
{
    private const string Listed = "d41d8cd98f00b204e9800998ecf8427e";
    private const string NotListed = "900150983cd24fb0d6963f7d28e17f72";

    // The shipped settings point at OfflineReputation.txt in the working directory.
    private static NativeOFR Configure(bool withDataFile)
    {
        // File.Delete does not throw when the file is absent, so every test starts without a
        // leftover data file.
        File.Delete("OfflineReputation.txt");
        if (withDataFile)
            File.WriteAllLines("OfflineReputation.txt", new[] { Listed, "098f6bcd4621d373cade4e832627b4f6", "5d41402abc4b2a76b9719d911017c592" });
        var ofr = new NativeOFR();
        ofr.GetOFReputationSettings();
        return ofr;
    }

    [Fact]
    public void ListedMd5ExistsAndOtherDoesNot()
    {
        NativeOFR ofr = Configure(withDataFile: true);
        Assert.Equal(ERROR_TYPE.MD5_EXIST_IN_THE_BLOOM_FILTER, ofr.CheckIfFileExistInBloomFlter(Listed));
        Assert.Equal(ERROR_TYPE.MD5_DOES_NOT_EXIST_IN_THE_BLOOM_FILTER, ofr.CheckIfFileExistInBloomFlter(NotListed));
    }

    [Fact]
    public void BitsForKeyAreTheFiltersPositions()
    {
        NativeOFR ofr = Configure(withDataFile: true);
        IntPtr filter = BloomFilterDllMethdods.CreateBloomFilterClass();
        uint k = BloomFilterDllMethdods.GetNumberOfHashFunctions(filter), m = BloomFilterDllMethdods.GetTotalNumberOfBits(filter);
        // Filling bits with uint.MaxValue shows which slots CheckBitsForKey wrote. With k = 7,
        // bits[0..6] must each be below m and match again[0..6], while bits[7..19] stay
        // uint.MaxValue.
        uint[] bits = Enumerable.Repeat(uint.MaxValue, 20).ToArray(), again = new uint[20];
        ofr.CheckBitsForKey(NotListed, bits);
        ofr.CheckBitsForKey(NotListed, again);

        Assert.InRange(k, 1u, 19u);
        Assert.All(bits.Take((int)k), bit => Assert.True(bit < m));
        Assert.All(bits.Skip((int)k), bit => Assert.Equal(uint.MaxValue, bit));
        Assert.Equal(bits.Take((int)k), again.Take((int)k));
    }

    [Fact]
    public void WithoutDataFileConfigurationFails()
    {
        NativeOFR ofr = Configure(withDataFile: false);
        // With no data file, even the md5 that is listed elsewhere gives
        // BLOOM_FILTER_FILE_NOT_FOUND rather than a not-found result.
        Assert.Equal(ERROR_TYPE.BLOOM_FILTER_FILE_NOT_FOUND, ofr.CheckIfFileExistInBloomFlter(Listed));
    }
}
