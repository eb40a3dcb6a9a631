/*
 * Drives the NVIDIA driver-profile and vibrance commands through T.Run and compares their results.
 */
using System;
using Xunit;

public class NvidiaTests
{
    [Fact]
    public void DriverIsSupported()
    {
        Assert.Equal(true, T.Run("nvdrs.supported"));
    }

    [Fact]
    public void ProfileKeepsSavedDwordsAndRestoresWithNull()
    {
        // nvdrs.set returns how many ids it was given, here 3.
        Assert.Equal(3, T.Run("nvdrs.set", "{values:{'1000':7,'1001':-1,'1002':5}}"));
        // A null value restores an id whether or not it was set, so both ids count.
        Assert.Equal(2, T.Run("nvdrs.set", "{values:{'1002':null,'1003':null}}"));
        // The -1 written to 1001 reads back as 4294967295, its unsigned 32-bit value; restored ids
        // report found false with code -160.
        Assert.Equal("{\"1000\":{\"value\":7,\"location\":0,\"found\":true},\"1001\":{\"value\":4294967295,\"location\":0,\"found\":true},"
            + "\"1002\":{\"found\":false,\"code\":-160},\"1003\":{\"found\":false,\"code\":-160}}",
            T.S(T.Run("nvdrs.get", "{ids:['1000','1001','1002','1003']}")));
    }

    [Fact]
    public void SetWithoutValuesIsRefused()
    {
        Assert.Equal("Valeurs manquantes.", Assert.Throws<Exception>(() => T.Run("nvdrs.set")).Message);
        // A values entry that is not an object is refused like a missing one.
        Assert.Equal("Valeurs manquantes.", Assert.Throws<Exception>(() => T.Run("nvdrs.set", "{values:5}")).Message);
    }

    [Fact]
    public void VibranceIsSetAndReadBackWithinFiftyToHundredPercent()
    {
        // Percent maps 50 to 100 onto the level range 0 to 63, so 75 gives 25 / 50 × 63 = 31.5,
        // stored as 32.
        Assert.Equal("{\"supported\":true,\"level\":32,\"min\":0,\"max\":63,\"percent\":75}", T.S(T.Run("vibrance.set", "{percent:75}")));
        Assert.Equal("{\"supported\":true,\"level\":32,\"min\":0,\"max\":63,\"percent\":75}", T.S(T.Run("vibrance.get")));
        Assert.Equal(63, T.D(T.Run("vibrance.set", "{percent:100}"))["level"]);
        // 130 is capped at 100, and 10 is raised to 50, giving level 0.
        Assert.Equal(100, T.D(T.Run("vibrance.set", "{percent:130}"))["percent"]);
        Assert.Equal("{\"supported\":true,\"level\":0,\"min\":0,\"max\":63,\"percent\":50}", T.S(T.Run("vibrance.set", "{percent:10}")));
    }
}
