using System;
using Xunit;

// Xvfb à deux écrans (Xinerama) : "Display 0" et "Display 1".
public class DisplayTests
{
    /// <summary>
    /// Each line gives width, height and rate, with the asterisk on the mode in use. Both screens
    /// start at 1920x1080, 60 Hz, so maxHz is 144, because the 240 Hz mode is at another
    /// resolution.
    /// </summary>
    const string Modes = "1920 1080 60 *\n1920 1080 144\n2560 1440 240\n";
    static string Screen(string dev, int hz)
    {
        return "{\"device\":\"" + dev + "\",\"width\":1920,\"height\":1080,\"hz\":" + hz + ",\"maxHz\":144}";
    }

    [Fact]
    public void ListGivesCurrentAndHighestRateAtCurrentResolution()
    {
        T.File("STUB_DISPLAY_MODES", Modes);
        Assert.Equal("[" + Screen("Display 0", 60) + "," + Screen("Display 1", 60) + "]", T.S(T.Run("display.list")));
    }

    [Fact]
    public void MaxRefreshSwitchesOneDisplayThenAll()
    {
        T.File("STUB_DISPLAY_MODES", Modes);
        // Switching Display 1 alone leaves Display 0 at 60. The call without a device then raises
        // Display 0 too, and an unknown name throws.
        Assert.Equal("[" + Screen("Display 0", 60) + "," + Screen("Display 1", 144) + "]",
            T.S(T.Run("display.maxRefresh", "{device:'Display 1'}")));
        Assert.Equal("[" + Screen("Display 0", 144) + "," + Screen("Display 1", 144) + "]", T.S(T.Run("display.maxRefresh")));
        Assert.Equal("Écran inconnu : DISPLAY9", Assert.Throws<Exception>(() => T.Run("display.maxRefresh", "{device:'DISPLAY9'}")).Message);
    }
}
