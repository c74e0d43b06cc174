/*
 * Drives the HeightAdjuster plug-in through a Host on a fresh temporary config folder, using chat
 * commands, targets and IPC calls, and then checks what the Penumbra and Glamourer stubs recorded
 * and what the plug-in saved. The Penumbra stub keeps its collections, assignments, mods and
 * redraw counts, and the tests read the scale entries back from them. Parallel tests are turned
 * off for the whole assembly because CallGate gates and the current culture are process-wide, so
 * two hosts or a culture switch must not overlap another test.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Dalamud.Plugin;
using Dalamud.Plugin.Ipc;
using Example;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>HeightAdjuster through the host, as the player and other add-ons reach it.</summary>
public class HeightAdjusterTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty config folder.
    /// </summary>
    private readonly string configRoot = Directory.CreateTempSubdirectory("height-tests-").FullName;

    /// <summary>
    /// With a callback, a config is saved through a separate plug-in interface on
    /// configRoot/HeightAdjuster before the Host exists, so the plug-in starts from that saved
    /// state.
    /// </summary>
    private Host Load(Action<HeightAdjuster.Configuration>? saved = null)
    {
        if (saved != null)
        {
            var config = new HeightAdjuster.Configuration();
            saved(config);
            new DalamudPluginInterface("HeightAdjuster", Path.Combine(configRoot, "HeightAdjuster")).SavePluginConfig(config);
        }
        return new Host(configRoot);
    }

    private static HeightAdjuster.Configuration Saved(Host host) => (HeightAdjuster.Configuration)host.HeightInterface.GetPluginConfig()!;

    /// <summary>The decoded manipulation of the one mod in the collection assigned to that object, or null.</summary>
    private static JArray? Manipulation(Host host, int objectIndex) =>
        host.Penumbra.Assignments.TryGetValue(objectIndex, out var id) ? host.Penumbra.Collections[id].Mods.Values.Single() : null;

    /// <summary>
    /// Renders each entry as Attribute=Entry/SubRace, joined by spaces, e.g.
    /// "MaleMaxSize=1.5/Hellsguard MaleMinSize=1.5/Hellsguard". It throws when the object has no
    /// assigned collection.
    /// </summary>
    private static string Entries(Host host, int objectIndex) =>
        string.Join(" ", Manipulation(host, objectIndex)!.Select(m => $"{m["Manipulation"]!["Attribute"]}={m["Manipulation"]!["Entry"]}/{m["Manipulation"]!["SubRace"]}"));

    [Fact]
    public void Load_RegistersCommandsAndGates_AndClearsStaleState()
    {
        // The stale config claims an active mod at height 70, and loading is expected to clear
        // both.
        using var host = Load(c => (c.IsModActive, c.LastHeight) = (true, 70));
        Assert.All(new[] { "/adh", "/bigger", "/smaller" }, c => Assert.Contains(c, host.Commands.Commands.Keys));
        Assert.False(Saved(host).IsModActive);
        Assert.Equal(0, Saved(host).LastHeight);
        // This checks that the ResetScale gate is registered after loading, since a call to an
        // unregistered gate throws.
        CallGate.Get("HeightAdjuster.ResetScale").Invoke();
    }

    [Fact]
    public void AdhSize_ScalesTargetOrSelf_RaisedToATenth()
    {
        using var host = Load();
        // With no target the player, object 0, is scaled. That object reads as a female Midlander.
        host.Run("/adh 2");
        Assert.Equal("FemaleMaxSize=2/Midlander", Entries(host, 0));
        // A size of 0 is raised to the 0.1 floor.
        host.Run("/adh 0");
        Assert.Equal("FemaleMaxSize=0.1/Midlander", Entries(host, 0));
        // The second size for the same player reuses its collection instead of adding one.
        Assert.Single(host.Penumbra.Collections);
        host.Run("target 2");
        host.Run("/adh 1.5");
        // A male target gets both a max and a min size entry.
        Assert.Equal("MaleMaxSize=1.5/Hellsguard MaleMinSize=1.5/Hellsguard", Entries(host, 2));
        // Object 0 was scaled twice, so it was redrawn twice.
        Assert.Equal(2, host.Penumbra.Redraws[0]);
        Assert.True(Saved(host).IsModActive);
    }

    [Fact]
    public void Reset_WithTargetRemovesThatPlayer_WithoutRemovesAll()
    {
        using var host = Load();
        host.Run("/adh 2");
        host.Run("target 2");
        host.Run("/adh 3");
        host.Run("target 4");
        host.Run("/adh 4");
        // The reset with object 4 targeted drops only its assignment, which leaves the collections
        // for objects 0 and 2.
        host.Run("/adh reset");
        Assert.Null(Manipulation(host, 4));
        Assert.Equal(2, host.Penumbra.Collections.Count);
        host.Run("target none");
        host.Run("/adh reset");
        Assert.Empty(host.Penumbra.Collections);
        Assert.False(Saved(host).IsModActive);
    }

    [Fact]
    public void BareOrUnknownWordTogglesWindow_SeveralWordsDoNothing()
    {
        using var host = Load();
        // A bare /adh toggles the window, several words leave it as it is and scale nobody, and
        // one unknown word also toggles it.
        var window = host.HeightPlugin.WindowSystem.Windows.Single();
        host.Run("/adh");
        Assert.True(window.IsOpen);
        host.Run("/adh a b");
        Assert.True(window.IsOpen);
        Assert.Empty(host.Penumbra.Collections);
        host.Run("/adh what");
        Assert.False(window.IsOpen);
        host.HeightInterface.UiBuilder.RunOpenMainUi();
        Assert.True(window.IsOpen);
    }

    [Fact]
    public void SmallerAndBigger_StepTheSavedSize_NotUnderATenth()
    {
        using var host = Load();
        host.Run("target 2");
        // Two steps up from the default give 1.2. The tolerance absorbs the float error from
        // adding 0.1 twice.
        host.Run("/bigger");
        host.Run("/bigger");
        Assert.Equal(1.2f, Saved(host).size, 0.0001f);
        Assert.StartsWith("MaleMaxSize=1.2", Entries(host, 2));
        // Twelve steps down from 1.2 would reach 0 or lower, so the last step stays at the 0.1
        // floor.
        for (var i = 0; i < 12; i++)
            host.Run("/smaller");
        Assert.Equal(0.1f, Saved(host).size);
        Assert.StartsWith("MaleMaxSize=0.1/", Entries(host, 2));
    }

    [Fact]
    public void BorrowedCollection_KeepsItsPlace_AndOnlyLosesTheMod()
    {
        using var host = Load();
        // Another add-on's collection, set individually for object 2, is reused rather than
        // replaced: one collection holds both sizes, and reset leaves it assigned with no mods.
        var (_, borrowed) = host.Penumbra.CreateTemporaryCollection("other", "Other Add-on");
        host.Penumbra.AssignTemporaryCollection(borrowed, 2, true);
        host.Run("target 2");
        host.Run("/adh 1.2");
        host.Run("/adh 1.3");
        Assert.Single(host.Penumbra.Collections);
        Assert.StartsWith("MaleMaxSize=1.3", Entries(host, 2));
        host.Run("/adh reset");
        Assert.Empty(host.Penumbra.Collections[borrowed].Mods);
        Assert.Equal(borrowed, host.Penumbra.Assignments[2]);

        // A shared collection that is only effective for the player, not set for it, is not borrowed.
        var (_, shared) = host.Penumbra.CreateTemporaryCollection("base", "Base");
        // From here Penumbra reports, for every index, a collection that is effective but not
        // individually set, so the plug-in must create its own collection for object 0.
        CallGate.Get("Penumbra.GetCollectionForObject").Register((int index) => (true, false, (shared, "Base")));
        host.Run("target none");
        host.Run("/adh 1.4");
        Assert.Empty(host.Penumbra.Collections[shared].Mods);
        Assert.Equal("FemaleMaxSize=1.4/Midlander", Entries(host, 0));
    }

    [Fact]
    public void MaxHeight_SetsAHundred_AndRemovalRestoresTheHeight()
    {
        // With SetHeightToMaxOnChange, the first scale pushes Glamourer's height to 100 and saves
        // the height from game memory, 50. The second scale keeps that 50 rather than saving 100,
        // and reset writes 50 back.
        using var host = Load(c => c.SetHeightToMaxOnChange = true);
        host.Run("/adh 1.5");
        Assert.Equal(100, (int)host.Glamourer.States[0]["Customize"]!["Height"]!["Value"]!);
        host.Run("/adh 1.6");
        Assert.Equal(50, Saved(host).LastHeight);
        host.Run("/adh reset");
        Assert.Equal(50, (int)host.Glamourer.States[0]["Customize"]!["Height"]!["Value"]!);
    }

    [Fact]
    public void LockedGlamourer_TakesSexAndClanFromGameMemory()
    {
        using var host = Load();
        // When Glamourer answers InvalidState for object 4, sex and clan still come from that
        // character's customize data, so the entries read female KeeperOfTheMoon.
        host.Glamourer.Locked.Add(4);
        host.Run("target 4");
        host.Run("/adh 1.4");
        Assert.StartsWith("FemaleMaxSize=1.4/KeeperOfTheMoon", Entries(host, 4));
    }

    [Fact]
    public void MissingPenumbraOrGlamourer_ChangesNothing()
    {
        using var host = Load();
        // Without Glamourer no collection is made, and without Penumbra an IPC SetScale neither
        // throws nor adds anything.
        host.Glamourer.Dispose();
        host.Run("/adh 2");
        Assert.Empty(host.Penumbra.Collections);
        host.Penumbra.Dispose();
        CallGate.Get("HeightAdjuster.SetScale").Invoke(2f);
        Assert.Empty(host.Penumbra.Collections);
    }

    [Fact]
    public void Ipc_SetScaleScalesSelf_ResetScaleRemovesIt()
    {
        using var host = Load();
        host.Run("target 2");
        // SetScale always scales the player, object 0, even while object 2 is targeted.
        host.Run("ipc HeightAdjuster.SetScale 1.3");
        Assert.Equal("FemaleMaxSize=1.3/Midlander", Entries(host, 0));
        host.Run("ipc HeightAdjuster.ResetScale");
        Assert.Empty(host.Penumbra.Collections);
    }

    [Fact]
    public void Logout_ClearsTheSavedFlags_UnloadRemovesEveryMod()
    {
        // No using here, because this host is disposed halfway so a second host can load from the
        // same folder.
        var host = Load();
        host.Run("/adh 2");
        host.Run("target 2");
        host.Run("/adh 3");
        host.Run("logout");
        Assert.False(Saved(host).IsModActive);
        host.Dispose();

        using var again = Load();
        again.Run("/adh 2");
        again.Run("target 2");
        again.Run("/adh 3");
        // Unloading only the plug-in is enough to remove every collection it created.
        again.HeightPlugin.Dispose();
        Assert.Empty(again.Penumbra.Collections);
    }

    [Fact]
    public void Manipulation_WritesTheScaleInInvariantCulture()
    {
        using var host = Load();
        var culture = CultureInfo.CurrentCulture;
        // German formatting writes 1,05. The entry must still read 1.05, and the culture is
        // restored in finally so later tests are unaffected.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            CallGate.Get("HeightAdjuster.SetScale").Invoke(1.05f);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        Assert.Equal("FemaleMaxSize=1.05/Midlander", Entries(host, 0));
    }
}
