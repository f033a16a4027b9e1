/*
 * Checks the scanner's rules by starting a host with settings lines, running a scenario script of
 * commands, and matching the panel labels, while PrettyModule is called directly.
 */
using CosmeticBoxScanner;
using Xunit;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests : HostTest
{
    /// <summary>
    /// Covers a full module path, a plain clone name, and inputs that fall back to Unknown area.
    /// </summary>
    [Theory]
    [InlineData("Module - Manor - N - Kitchen(Clone)", "Kitchen")]
    [InlineData("Start Room(Clone)", "Start Room")]
    [InlineData("no module", "Unknown area")]
    [InlineData("(Clone)", "Unknown area")]
    [InlineData("", "Unknown area")]
    public void PrettyModule_ShortensModuleNames(string raw, string expected) =>
        Assert.Equal(expected, BoxScanner.PrettyModule(raw));

    [Fact]
    public void PanelRows_ShowUpDownBeyondTwoAndAHalfMetres()
    {
        Start("[Display]", "DefaultPanel = Detailed", "ShowCoordinates = false");
        // With the player at the origin, distances round to one decimal: 2.4 and 5 give
        // sqrt(30.76), about 5.5 m. Only the ±2.6 heights pass 2.5 m, and they show rounded to 3m.
        Run("level 3 Manor\nplayer 0 0 0\nbox Rare 0 2.4 5\nbox Rare 0 2.6 6\nbox Rare 0 -2.6 7\nwait 0.5");
        Assert.Contains(Labels, l => l.EndsWith("#1  RARE  5.5 m  -  Unknown area"));
        Assert.Contains(Labels, l => l.EndsWith("#2  RARE  6.5 m (3m up)  -  Unknown area"));
        Assert.Contains(Labels, l => l.EndsWith("#3  RARE  7.5 m (3m down)  -  Unknown area"));
    }

    [Fact]
    public void PanelRows_TagTruckThenExtractionThenDamagedThenMoved()
    {
        Start("[Display]", "DefaultPanel = Detailed", "ShowCoordinates = false");
        // Each box carries the flags of the tags below its own, so only the highest tag shows:
        // truck, then extraction, then damaged. Box 4 is grabbed after a wait.
        Run("level 4 Manor\nbox Rare 0 0 5 truck\nflag 1 extraction\nflag 1 exploding\n" +
            "box Rare 0 0 6\nflag 2 extraction\nflag 2 exploding\nbox Rare 0 0 7\nflag 3 exploding\nbox Rare 0 0 8\nwait 0.5\ngrab 4\nwait 0.3");
        Assert.Contains(Labels, l => l.Contains("#1 ") && l.EndsWith("[in truck]"));
        Assert.Contains(Labels, l => l.Contains("#2 ") && l.EndsWith("[in extraction]"));
        Assert.Contains(Labels, l => l.Contains("#3 ") && l.EndsWith("[DAMAGED!]"));
        Assert.Contains(Labels, l => l.Contains("#4 ") && l.EndsWith("[moved by you]"));
    }
}
