/*
 * Tests start a Host on a temporary config directory and feed it script lines: commands, clicks at
 * pixel points, typed text and key presses. They then check the rendered window text, the saved
 * plugin configuration and the state held by the host's services. Lines run strictly in order, so
 * each click depends on earlier lines having opened the window or tab it hits.
 */
using System.IO;
using System.Linq;
using Example;
using Xunit;

namespace Tests;

/// <summary>
/// The windows drawn with real Dear ImGui and driven with the mouse and keyboard; skipped where
/// cimgui cannot load. The points clicked are those of the scene's first-use window layout.
/// </summary>
public class WindowTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory; only the
    /// first test reuses it, for a second host.
    /// </summary>
    private readonly string configRoot = Directory.CreateTempSubdirectory("window-tests-").FullName;

    private Host Start(params string[] lines)
    {
        // Skips before any host is built, so a machine without cimgui creates no host.
        Assert.SkipUnless(Host.WindowsDrawn, "cimgui cannot load on this machine");
        var host = new Host(configRoot);
        // A failing line stops the rest of the script and the assertions.
        foreach (var line in lines)
            host.Run(line);
        return host;
    }

    [Fact]
    public void SelfTab_SavesTheSizeAndTheCheckbox_AdjustsAndReturnsToDefault()
    {
        using (var host = Start("/adh", "", "click 100 164", "type 2.5", "enter", "click 78 198", "click 100 226"))
        {
            Assert.Contains("ACTIVE — Scale: 2.50000", host.WindowText);
            Assert.Contains("[x] Always set to Max Height", host.WindowText);
            Assert.Equal(100, (int)host.Glamourer.States[0]["Customize"]!["Height"]!["Value"]!);
            host.Run("click 230 226");
            Assert.Empty(host.Penumbra.Collections);
            host.Run("logout");
            Assert.Contains("Not logged in.", host.WindowText);
        }
        // The first host is disposed at the closing brace, so this host reads only what the first
        // one saved to the shared directory.
        using var again = new Host(configRoot);
        var saved = (HeightAdjuster.Configuration)again.HeightInterface.GetPluginConfig()!;
        Assert.Equal((2.5f, true), (saved.size, saved.SetHeightToMaxOnChange));
    }

    [Fact]
    public void OtherPlayersTab_ActsOnTheTarget()
    {
        using var host = Start("/adh", "", "click 150 96");
        Assert.Contains("No player targeted.", host.WindowText);
        host.Run("target 2");
        host.Run("click 100 196");
        Assert.Contains("Target: Bram Holt [ACTIVE — Scale: 1.00000]", host.WindowText);
        // Single throws unless there is exactly one assignment, which proves only target 2 was
        // changed.
        Assert.Equal(2, host.Penumbra.Assignments.Keys.Single());
    }

    [Fact]
    public void PlayersListTab_PopupAdjusts_RemoveAllRemoves()
    {
        using var host = Start("/adh", "", "click 255 96", "", "click 170 146", "", "click 220 235");
        Assert.Contains("Bram Holt [ACTIVE 1.00000]", host.WindowText);
        Assert.DoesNotContain("Ava Lind", host.WindowText);
        host.Run("click 100 297");
        host.Run("click 100 297");
        Assert.Empty(host.Penumbra.Collections);
    }

    [Fact]
    public void IslandWindow_SortsFiltersAndSavesTheGroove()
    {
        using var host = Start("island", "/island", "");
        // Counts the rows holding Craftwork before any sort or filter.
        Assert.Equal(50, host.WindowText.Split('\n').Count(l => l.Contains("Craftwork")));
        host.Run("click 80 96");
        Assert.StartsWith("| | Craftwork 45 (4) |", host.WindowText.Split('\n').First(l => l.Contains("Craftwork")));
        host.Run("click 100 119");
        Assert.StartsWith("| | Craftwork 17 (8) |", host.WindowText.Split('\n').First(l => l.Contains("Craftwork")));
        host.Run("click 140 142");
        host.Run("type 50");
        host.Run("enter");
        Assert.Equal(35, ((IslandSanctuary.Configuration)host.IslandInterface.GetPluginConfig()!).Groove);
        Assert.Contains("| Craftwork 17 (8) | Preserved Food/Arms | Very High | Sufficient | Decreasing | 265 |", host.WindowText);
        host.Run("click 220 165");
        host.Run("type arms");
        // Each row still holding Craftwork after typing the filter must mention Arms.
        Assert.All(host.WindowText.Split('\n').Where(l => l.Contains("Craftwork")), l => Assert.Contains("Arms", l));
    }
}
