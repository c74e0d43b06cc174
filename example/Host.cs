// The host's part, as Dalamud and the game would play it: the services, a small scene (three
// players and the island's data), both plug-ins loaded through Create<T>, the player's input lines,
// a frame after each, and what changed printed.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using Dalamud.Data;
using Dalamud.Game;
using Dalamud.Game.ClientState;
using Dalamud.Game.ClientState.Objects;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.Command;
using Dalamud.Game.Gui;
using Dalamud.Logging;
using Dalamud.Plugin;
using Dalamud.Plugin.Ipc;
using FFXIVClientStructs.FFXIV.Client.Game;
using FFXIVClientStructs.FFXIV.Client.Game.Character;
using FFXIVClientStructs.Interop;
using Glamourer;
using ImGuiNET;
using Lumina.Excel;
using Lumina.Excel.Sheets;
using Penumbra;
using Penumbra.GameData.Enums;

namespace Example;

/// <summary>
/// Owns one of each service, a scene of three players with the island's sheet data, and both
/// plug-ins. It is unsafe because the players' Character structs and ImGui's IO are reached through
/// raw pointers.
/// </summary>
public sealed unsafe class Host : IDisposable
{
    /// <summary>
    /// The island, research and leave inputs open and close the add-on of this name; GameGui keys
    /// its open add-ons by name.
    /// </summary>
    public const string Research = "MJICraftDemandResearch";

    /// <summary>False where ImGui.NET's native cimgui cannot load (it ships for x86-64 only).</summary>
    public static readonly bool WindowsDrawn = CanLoadImGui();

    public readonly ObjectTable Objects = new();
    public readonly TargetManager Targets = new();
    public readonly ClientState ClientState = new();
    public readonly CommandManager Commands = new();
    public readonly Framework Framework = new();
    public readonly GameGui GameGui = new();
    public readonly DataManager Data = new();
    public readonly PenumbraPlugin Penumbra;
    public readonly GlamourerPlugin Glamourer;
    public readonly DalamudPluginInterface HeightInterface;
    public readonly DalamudPluginInterface IslandInterface;
    public readonly HeightAdjuster.Plugin HeightPlugin;
    public readonly IslandSanctuary.IslandSanctuary IslandPlugin;
    /// <summary>
    /// Holds the last text printed for Penumbra and for the windows, so Print writes a section only
    /// when it has changed.
    /// </summary>
    private string penumbraShown = string.Empty;
    private string windowsShown = string.Empty;

    public Host(string configRoot)
    {
        // The scene is filled before any plug-in is created, so their constructors already find
        // players and sheets. Index 0 is the local player, because ObjectTable.LocalPlayer reads
        // slot 0; the others sit at 2 and 4.
        AddPlayer(0, "Ava Lind", 73, 1, SubRace.Midlander, 50);
        AddPlayer(2, "Bram Holt", 40, 0, SubRace.Hellsguard, 60);
        AddPlayer(4, "Cyra Moon", 41, 1, SubRace.KeeperOfTheMoon, 30);
        FillIsland();
        if (WindowsDrawn)
            StartImGui();

        Penumbra = new PenumbraPlugin(Objects);
        Glamourer = new GlamourerPlugin(Objects);
        // Resolve hands out the first service whose type matches, so each type appears once. Both
        // interfaces get this same array and so see the same objects.
        object[] services = [Objects, Targets, ClientState, Commands, new ChatGui(), Framework, GameGui, new SigScanner(), Data, new PluginLogger()];
        HeightInterface = new DalamudPluginInterface("HeightAdjuster", Path.Combine(configRoot, "HeightAdjuster"), services);
        HeightPlugin = HeightInterface.Create<HeightAdjuster.Plugin>()!;
        IslandInterface = new DalamudPluginInterface("IslandSanctuary", Path.Combine(configRoot, "IslandSanctuary"), services);
        IslandPlugin = IslandInterface.Create<IslandSanctuary.IslandSanctuary>()!;
    }

    /// <summary>The text of every open window at the last frame, through ImGui's own log.</summary>
    public string WindowText { get; private set; } = string.Empty;

    /// <summary>
    /// GetVersion is the first native call, so a missing cimgui shows up here as
    /// DllNotFoundException. WindowsDrawn keeps the answer for the whole run.
    /// </summary>
    private static bool CanLoadImGui()
    {
        try
        {
            ImGui.GetVersion();
            return true;
        }
        catch (DllNotFoundException)
        {
            Console.WriteLine("cimgui cannot load on this machine: windows are not drawn");
            return false;
        }
    }

    private static void StartImGui()
    {
        ImGui.CreateContext();
        var io = ImGui.GetIO();
        // A null ini file name keeps ImGui from reading or writing window positions on disk.
        io.NativePtr->IniFilename = null;
        io.DisplaySize = new Vector2(1280, 1024);
        // The font atlas must be built and carry a texture id before the first NewFrame. With no
        // renderer, that id is never drawn with.
        io.Fonts.AddFontDefault();
        io.Fonts.GetTexDataAsRGBA32(out IntPtr _, out _, out _);
        io.Fonts.SetTexID(1);
    }

    private void AddPlayer(ushort index, string name, uint homeWorld, byte sex, SubRace clan, byte height)
    {
        var character = GameMemory.Allocate<Character>();
        // Clans come two to a race, so (clan + 1) / 2 gives the race: clans 1 and 2 give race 1,
        // clans 9 and 10 give race 5.
        character->DrawData.CustomizeData = new CustomizeData
        {
            Race = (byte)(((int)clan + 1) / 2), Sex = sex, Height = height, Tribe = (byte)clan,
        };
        // Address is the Character pointer itself, so code that reads a player's Address reaches
        // this CustomizeData.
        Objects.Add(new PlayerCharacter(index, name, new RowRef<World>(homeWorld), (IntPtr)character));
    }

    /// <summary>
    /// 50 craftworks (rows 1 to 50; row 0 is empty), each with an item, two themes (the second one
    /// left out on every third), up to three materials, a time and a value; ten popularity rows
    /// over the four popularity types; supply and demand shift in the island manager.
    /// </summary>
    private void FillIsland()
    {
        var excel = Data.Excel;
        excel.GetSheetRaw("MJICraftworksObject").SetRow(0, Enumerable.Repeat<object>(0, 15).ToArray());
        var mji = MJIManager.Instance();
        for (var i = 1; i <= 50; i++)
        {
            excel.GetSheetRaw("Item").SetRow((uint)(1000 + i), $"Craftwork {i:00}", 60000 + i);
            var row = Enumerable.Repeat<object>(0, 15).ToArray();
            row[0] = 1000 + i;
            // The first theme cycles over 1 to 16, so craftwork 17 gets 1. The second theme is
            // shifted by six, so craftwork 1 gets 7, and every multiple of 3 gets 0.
            row[1] = (i - 1) % 16 + 1;
            row[2] = i % 3 == 0 ? 0 : (i + 5) % 16 + 1;
            // Material pairs sit in columns 4 and 5, 6 and 7, 8 and 9. Only i % 3 + 1 pairs are
            // filled, so craftwork 3 has one and craftwork 2 has three.
            for (var k = 0; k <= i % 3; k++)
                (row[4 + 2 * k], row[5 + 2 * k]) = (200 + k, k + 1);
            // Column 13 is 4, 6 or 8. Column 14 is 20 + (7i mod 40), between 20 and 59; for
            // example, craftwork 6 gives 20 + 42 % 40 = 22.
            row[13] = 4 + 2 * (i % 3);
            row[14] = 20 + i * 7 % 40;
            excel.GetSheetRaw("MJICraftworksObject").SetRow((uint)i, row);
            // Supply runs 0 to 4 with i. DemandShift changes every five craftworks; craftwork 12
            // gets 12 / 5 % 5 = 2.
            mji->Supply[i] = (byte)(i % 5);
            mji->DemandShift[i] = (byte)(i / 5 % 5);
        }
        for (var p = 0; p < 10; p++)
            excel.GetSheetRaw("MJICraftworksPopularity").SetRow((uint)p, Enumerable.Range(0, 51).Select(i => (object)(1 + (i + p) % 4)).ToArray());
        byte[] ratios = [140, 120, 100, 80];
        for (var t = 0; t < ratios.Length; t++)
            excel.GetSheetRaw("MJICraftworksPopularityType").SetRow((uint)t + 1, ratios[t]);
        mji->CurrentPopularity = 3;
        mji->NextPopularity = 4;
    }

    /// <summary>Framework.Update, then every plug-in's UiBuilder.Draw inside one ImGui frame.</summary>
    public void Frame()
    {
        // The update runs even when no window can be drawn.
        Framework.RunUpdate();
        if (!WindowsDrawn)
            return;
        ImGui.GetIO().DeltaTime = 1f / 60;
        ImGui.NewFrame();
        var text = new StringBuilder();
        foreach (var plugin in new[] { HeightInterface, IslandInterface })
        {
            // ImGui's log ends at the end of a window, so each plug-in's windows are logged apart.
            ImGui.SetClipboardText(string.Empty);
            ImGui.LogToClipboard();
            plugin.UiBuilder.RunDraw();
            ImGui.LogFinish();
            text.Append(ImGui.GetClipboardText());
        }
        ImGui.Render();
        WindowText = text.ToString().Trim();
    }

    /// <summary>Plays one input line, runs a frame and prints what changed; false for quit.</summary>
    public bool Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            // A blank line has no first word, but it still runs a frame and prints, as Program's
            // first Run relies on.
            case null:
                break;
            case "quit":
                return false;
            case var command when command.StartsWith('/'):
                // The whole line is passed on, so the handler gets everything after the first
                // space as its arguments.
                if (!Commands.ProcessCommand(line))
                    Console.WriteLine($"[chat error] unknown command {command}");
                break;
            case "target":
                // A missing or non-numeric index, or an empty slot, clears the target; for
                // example, "target 3" gives null, since players sit at 0, 2 and 4.
                Targets.Target = words.Length > 1 && int.TryParse(words[1], out var index) ? Objects[index] : null;
                break;
            // This case sits ahead of the four cases below it, so without ImGui those inputs never
            // touch ImGui's IO.
            case "move" or "click" or "type" or "enter" when !WindowsDrawn:
                Console.WriteLine("windows are not drawn on this machine");
                break;
            case "move":
                ImGui.GetIO().AddMousePosEvent(float.Parse(words[1]), float.Parse(words[2]));
                break;
            case "click":
                ImGui.GetIO().AddMousePosEvent(float.Parse(words[1]), float.Parse(words[2]));
                Frame();
                ImGui.GetIO().AddMouseButtonEvent(0, true);
                Frame();
                ImGui.GetIO().AddMouseButtonEvent(0, false);
                Frame(); // the button acts at this frame, after the text above it was drawn
                break;
            case "type":
                // Drops the leading "type " and keeps any inner spaces, so "type 1.5" sends 1.5.
                ImGui.GetIO().AddInputCharactersUTF8(line[5..]);
                break;
            case "enter":
                // The key stays down for one frame; the release is seen by the frame that runs
                // after the switch.
                ImGui.GetIO().AddKeyEvent(ImGuiKey.Enter, true);
                Frame();
                ImGui.GetIO().AddKeyEvent(ImGuiKey.Enter, false);
                break;
            case "logout":
                // Logout is raised while the table still holds the players, so handlers can still
                // look them up.
                ClientState.RaiseLogout(0, 0);
                Objects.Clear();
                Targets.Target = null;
                break;
            case "ipc":
                try
                {
                    // The words after the gate name are parsed as floats with the invariant
                    // culture and passed as arguments. Only IpcNotReadyError is caught; anything
                    // the handler throws propagates.
                    CallGate.Get(words[1]).Invoke(words.Skip(2).Select(w => (object)float.Parse(w, CultureInfo.InvariantCulture)).ToArray());
                }
                catch (IpcNotReadyError e)
                {
                    Console.WriteLine(e.Message);
                }
                break;
            case "island":
                ClientState.TerritoryType = 1055;
                // A frame with the new territory runs before the add-on opens, so the plug-ins see
                // the two changes on separate frames.
                Frame();
                GameGui.OpenAddon(Research);
                break;
            // "research" toggles the add-on: it opens when GetAddonByName finds none and closes
            // otherwise.
            case "research" when GameGui.GetAddonByName(Research, 1) == IntPtr.Zero:
                GameGui.OpenAddon(Research);
                break;
            case "research":
                GameGui.CloseAddon(Research);
                break;
            case "leave":
                ClientState.TerritoryType = 0;
                GameGui.CloseAddon(Research);
                break;
            default:
                Console.WriteLine($"unknown input: {line}");
                break;
        }
        Frame();
        Print();
        return true;
    }

    private void Print()
    {
        if (Penumbra.Describe() != penumbraShown)
            Console.WriteLine($"-- Penumbra --\n{penumbraShown = Penumbra.Describe()}");
        if (WindowText != windowsShown)
            Console.WriteLine($"-- windows --\n{(windowsShown = WindowText) switch { "" => "(none open)", var text => text }}");
    }

    /// <summary>Unloads both plug-ins, as quitting the game does, and shows what Penumbra still holds.</summary>
    public void Dispose()
    {
        // The plug-ins are disposed first, so the dump below shows what they leave in Penumbra;
        // the ImGui context is destroyed last.
        HeightPlugin.Dispose();
        IslandPlugin.Dispose();
        Console.WriteLine($"-- Penumbra after unload --\n{Penumbra.Describe()}");
        Penumbra.Dispose();
        Glamourer.Dispose();
        if (WindowsDrawn)
            ImGui.DestroyContext();
    }
}
