/*
 * Drives the IslandSanctuary plug-in through a Host, with chat commands and host events such as
 * island, research, leave and an empty frame. The plug-in's poll builds the rows in PluginUI from
 * the sheets and the MJIManager the host fills. Private value formulas are reached by reflection
 * and compared with worked numbers. Tests that don't need the host dispose it first. The last test
 * checks PluginCommandManager alone against a bare CommandManager.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Dalamud.Game.Command;
using Example;
using FFXIVClientStructs.FFXIV.Client.Game;
using IslandSanctuary;
using IslandSanctuary.Attributes;
using Lumina.Excel.GeneratedSheets;
using Xunit;

namespace Tests;

/// <summary>IslandSanctuary's commands, poll and values through the host, and the rules its values rest on.</summary>
public class IslandSanctuaryTests
{
    /// <summary>
    /// Each test instance builds its own host, so every test must dispose it.
    /// </summary>
    private readonly Host host = new(Directory.CreateTempSubdirectory("island-tests-").FullName);

    private PluginUI Ui => host.IslandPlugin.PluginUi;

    [Fact]
    public void Load_RegistersIsland_UnloadRemovesIt()
    {
        Assert.True(host.Commands.Commands["/island"].ShowInHelp);
        host.IslandPlugin.Dispose();
        Assert.False(host.Commands.Commands.ContainsKey("/island"));
        host.Dispose();
    }

    [Fact]
    public void Island_OpensTheWindow_R_DoesNothing()
    {
        using (host)
        {
            // The r argument leaves the window hidden.
            host.Run("/island r");
            Assert.False(Ui.Visible);
            host.Run("/island");
            Assert.True(Ui.Visible);
        }
    }

    [Fact]
    public unsafe void Poll_RebuildsTheRowsOncePerOpening_OnlyOnTheIsland()
    {
        using (host)
        {
            // A frame before reaching the island builds no rows, while arriving builds all 50.
            host.Run(string.Empty);
            Assert.Empty(Ui.handiCrafts);
            host.Run("island");
            Assert.Equal(50, Ui.handiCrafts.Count);
            var first = Ui.handiCrafts[0];
            // Craftwork 1: value 27, Very High, Insufficient, Skyrocketing.
            Assert.Equal(("Craftwork 01", "Very High", "Insufficient", "Skyrocketing", "Nonexistent"),
                (first.item.Name, first.popularity, first.supply, first.tomorrow.demandshift, first.tomorrow.tomorrowSupply));
            // Trace: 27 × 1.20 × 1.35 = 43.74, floored to 43; 1.4 × 1.3 × 43 = 78.26, floored to
            // 78; doubled gives 156.
            Assert.Equal(2 * Math.Floor(1.4 * 1.3 * Math.Floor(27 * 1.20 * 1.35)), first.finalvalue);
            Assert.Equal(("Preserved Food", "Arms"), (first.firstCategory, first.secondCategory));

            // A frame alone keeps the same row object, and after the two research events the new
            // supply shows. Once the player has left, research rebuilds nothing.
            MJIManager.Instance()->Supply[1] = (byte)CraftworkSupply.Surplus;
            host.Run(string.Empty);
            Assert.Same(first, Ui.handiCrafts[0]);
            host.Run("research");
            host.Run("research");
            Assert.Equal("Surplus", Ui.handiCrafts[0].supply);
            host.Run("leave");
            Ui.handiCrafts.Clear();
            host.Run("research");
            Assert.Empty(Ui.handiCrafts);
            // MJIManager's instance is static and outlives the host, so the byte is set back to
            // Insufficient for later tests.
            MJIManager.Instance()->Supply[1] = 1;
        }
    }

    [Fact]
    public void Poll_FailingPrintsOneChatErrorAFrame()
    {
        using (host)
        {
            // Row 50 with fifteen zero columns makes the poll fail on it. Exactly one error line
            // must be printed, and the other 49 rows are still built. Console output is restored
            // in finally.
            host.Data.Excel.GetSheetRaw("MJICraftworksObject").SetRow(50, Enumerable.Repeat<object>(0, 15).ToArray());
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                host.Run("island");
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Single(output.ToString().Split('\n'), l => l.Contains("IslandSanctuary has encountered a critical error"));
            Assert.Equal(49, Ui.handiCrafts.Count);
        }
    }

    [Theory]
    [InlineData("Sufficient", "None", 1.0, "Sufficient or Insufficient")]
    [InlineData("Sufficient", "Skyrocketing", 1.3, "Insufficient")]
    [InlineData("Sufficient", "Plummeting", 1.0, "Sufficient")]
    [InlineData("Insufficient", "Decreasing", 1.0, "Sufficient")]
    [InlineData("Insufficient", "Increasing", 1.0, "Sufficient or Insufficient")]
    [InlineData("Insufficient", "Skyrocketing", 1.6, "Nonexistent")]
    [InlineData("Nonexistent", "Skyrocketing", 1.0, "Sufficient")]
    [InlineData("Surplus", "None", 0.8, "Surplus")]
    [InlineData("Overflowing", "Increasing", 0.6, "Overflowing")]
    public void TomorrowItem_FollowsTheSupplyAndShiftTable(string supply, string shift, double multiplier, string tomorrow)
    {
        // Only TomorrowItem is used here, so the host is disposed at once.
        host.Dispose();
        var item = new TomorrowItem(null, "Average", supply, shift);
        Assert.Equal((multiplier, tomorrow), (item.multiplier, item.tomorrowSupply));
    }

    /// <summary>
    /// Calls a private instance method by name and casts its result to double, so the target method
    /// must return double.
    /// </summary>
    private static double Call(object target, string method, params object[] args) =>
        (double)target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args)!;

    [Fact]
    public void Values_FollowTheWorkedExamples_OfBothFormulas()
    {
        using (host)
        {
            // The plug-in and the UI give different results for the same input, 210 and 156.
            // Overflowing at Very High gives 2 × floor(1.4 × 0.6 × 60) = 2 × 50 = 100.
            Assert.Equal(210, Call(host.IslandPlugin, "calculateFinalValue", "Insufficient", "Average", 50));
            Assert.Equal(156, Call(Ui, "calculateFinalValue", "Insufficient", "Average", 50));
            Assert.Equal(156, Call(Ui, "calculateTomorrowValue", 1.3, "Average", 50));
            Assert.Equal(2 * Math.Floor(1.4 * 0.6 * 60), Call(Ui, "calculateFinalValue", "Overflowing", "Very High", 50));
        }
    }

    [Fact]
    public void Categories_AndPopularityNames_ComeFromTheSheets()
    {
        using (host)
        {
            // Category 0 resolves to an empty string.
            Assert.Equal(("", "Arms", "Unburied Treasures"), (host.IslandPlugin.resolveCategory(0), host.IslandPlugin.resolveCategory(7), host.IslandPlugin.resolveCategory(16)));
            var popularity = new Popularity();
            Assert.Equal(["Very High", "High", "Average", "Low"], Enumerable.Range(1, 4).Select(c => popularity.getItemPopularity(3, (byte)c)));
        }
    }

    [Fact]
    public void Materials_StopAtTheFirstZeroAmount()
    {
        using (host)
        {
            var sheet = host.Data.Excel.GetSheetRaw("MJICraftworksObject");
            var item = host.Data.Excel.GetSheet<Item>().GetRow(1001)!;
            Assert.Equal([(200, 1), (201, 2)], new WorkshopItem(sheet.GetRow(1)!, item).Materials.Select(m => ((int)m.ID, (int)m.Amount)));
            // A zero amount comes ahead of the pair 201, 2, so no material is read at all.
            sheet.SetRow(60, 1001, 1, 0, 0, 200, 0, 201, 2, 0, 0, 0, 0, 0, 4, 30);
            Assert.Empty(new WorkshopItem(sheet.GetRow(60)!, item).Materials);
        }
    }

    /// <summary>
    /// This class carries every command attribute at once, so one registration shows the name, the
    /// aliases, the help text and the hidden flag.
    /// </summary>
    private class CommandHost
    {
        public string? Called;

        [Command("/first")]
        [Aliases("/one", "/1")]
        [HelpMessage("Does the first thing.")]
        [DoNotShowInHelp]
        public void First(string command, string args) => Called = $"{command} {args}";
    }

    [Fact]
    public void PluginCommandManager_RegistersNameAndAliases_DisposeRemovesThem()
    {
        host.Dispose();
        var commands = new CommandManager();
        var target = new CommandHost();
        var manager = new PluginCommandManager<CommandHost>(target, commands);
        // The name and both aliases are registered, sorted here so the order doesn't matter.
        Assert.Equal(["/1", "/first", "/one"], commands.Commands.Keys.Order());
        Assert.Equal(("Does the first thing.", false), (commands.Commands["/one"].HelpMessage, commands.Commands["/one"].ShowInHelp));
        // Through an alias, the handler gets the alias itself as the command and the rest of the
        // line as args.
        commands.ProcessCommand("/one x");
        Assert.Equal("/one x", target.Called);
        // Disposing the manager removes the name and every alias.
        manager.Dispose();
        Assert.Empty(commands.Commands);
    }
}
