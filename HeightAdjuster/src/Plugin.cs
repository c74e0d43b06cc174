/*
 * Wires the plugin into the host: the constructor fills Service with settings and the Penumbra
 * bridge, then registers the /adh, /smaller and /bigger commands, the main window and two IPC
 * actions. All three commands share OnCommand, which picks its path from the command text;
 * /smaller and /bigger save the new size, while /adh values are applied only. Logout and a
 * leftover IsModActive flag at load both reset the saved mod state. Dispose undoes the
 * registrations and removes all temporary mods.
 */
using Dalamud.Game.Command;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using System;
using System.IO;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Interface.Windowing;
using Dalamud.IoC;
using HeightAdjuster.Utils;
using HeightAdjuster.Windows;
using Dalamud.Plugin.Ipc;

namespace HeightAdjuster;

public sealed class Plugin : IDalamudPlugin
{
    [PluginService] internal static IDalamudPluginInterface PluginInterface { get; private set; } = null!;
    [PluginService] internal static ITextureProvider TextureProvider { get; private set; } = null!;
    [PluginService] internal static ICommandManager CommandManager { get; private set; } = null!;
    [PluginService] internal static IPluginLog Log { get; private set; } = null!;
    private ICallGateProvider<float, object>? _ipcSetScale;
    private ICallGateProvider<object>? _ipcResetScale;
    private const string CommandName = "/adh";
    
    public readonly WindowSystem WindowSystem = new("HeightAdjuster");

    private MainWindow MainWindow { get; init; }

    public Plugin(IDalamudPluginInterface pluginInterface)
    {
        Service.pluginInterface = pluginInterface;
        // Falls back to defaults when nothing was saved or the stored object is not a
        // Configuration.
        Service.configuration = pluginInterface.GetPluginConfig() as Configuration ?? new Configuration();
        Service.modTracker = new ActiveModTracker();

        MainWindow = new MainWindow(this);
        WindowSystem.AddWindow(MainWindow);

        CommandManager.AddHandler(CommandName, new CommandInfo(OnCommand)
        {
            HelpMessage = "Adjust player height. Usage: /adh [size|reset]"
        });
        
        CommandManager.AddHandler("/smaller", new CommandInfo(OnCommand)
        {
            HelpMessage = "Makes you smaller by 0.1"
        });
        
        CommandManager.AddHandler("/bigger", new CommandInfo(OnCommand)
        {
            HelpMessage = "Makes you bigger by 0.1"
        });

        // Service.clientState, objectTable and targetManager are first used after this call, by
        // the Logout subscription, the IPC actions and the command handler.
        PluginInterface.Create<Service>();

        PluginInterface.UiBuilder.Draw += WindowSystem.Draw;

        Service.penumbraApi = new PenumbraIpc(PluginInterface);

        _ipcSetScale = PluginInterface.GetIpcProvider<float, object>("HeightAdjuster.SetScale");
        // Other plugins can set the scale of object index 0, the index the Self tab also uses for
        // the local player; unlike the commands, this value is neither clamped nor saved.
        _ipcSetScale.RegisterAction(scale =>
        {
            Service.penumbraApi.ApplyTempMod(0, scale);
        });

        _ipcResetScale = PluginInterface.GetIpcProvider<object>("HeightAdjuster.ResetScale");
        // Does nothing while LocalPlayer is null.
        _ipcResetScale.RegisterAction(() =>
        {
            if (Service.objectTable.LocalPlayer is { } local)
                Service.penumbraApi.RemoveTempMod(PenumbraIpc.BuildPlayerIdentity(local));
        });

        // Clear stale active mod state left by a crash or unclean game exit.
        if (Service.configuration.IsModActive)
        {
            Service.configuration.IsModActive = false;
            Service.configuration.LastHeight = 0;
            Service.configuration.Save();
        }

        Service.clientState.Logout += OnLogout;

        PluginInterface.UiBuilder.OpenMainUi += ToggleMainUi;

        Log.Information($"===A cool log message from {PluginInterface.Manifest.Name}===");
    }

    public void Dispose()
    {
        // Unsubscribing first keeps OnLogout from touching the tracker or saving settings while
        // disposal runs.
        Service.clientState.Logout -= OnLogout;

        _ipcSetScale?.UnregisterAction();
        _ipcResetScale?.UnregisterAction();

        try
        {
            Service.penumbraApi.RemoveAllTempMods();
        }
        catch
        {
            // IPC may already be unavailable
        }

        // Unregister all actions to not leak anything during disposal of plugin
        PluginInterface.UiBuilder.Draw -= WindowSystem.Draw;
        PluginInterface.UiBuilder.OpenMainUi -= ToggleMainUi;
        
        WindowSystem.RemoveAllWindows();

        MainWindow.Dispose();
        CommandManager.RemoveHandler(CommandName);
        CommandManager.RemoveHandler("/smaller");
        CommandManager.RemoveHandler("/bigger");
    }

    private void OnLogout(int type, int code)
    {
        // Clears in-memory tracking and the saved flags together, the same reset the constructor
        // applies when it finds IsModActive still set.
        Service.modTracker.Clear();
        Service.configuration.IsModActive = false;
        Service.configuration.LastHeight = 0;
        Service.configuration.Save();
    }

    private void OnCommand(string command, string args)
    {
        Log.Information(command+" - "+args);
        // Empty args still yields one empty element, so a bare /adh reaches the single-argument
        // branch, fails to parse and toggles the window; two or more words do nothing.
        var split = args.Split(" ");
        // Index 0 is used when nothing is targeted; the Self tab passes the same index for the
        // local player.
        var objectIndex = 0;
        var target = Service.targetManager.Target;
        if (target != null)
        {
            objectIndex = target.ObjectIndex;
        }
        if (command == "/smaller")
        {
            // The size is saved before being applied and is bounded below at 0.1: for example,
            // 0.15 drops to 0.05 and is raised back to 0.1.
            Service.configuration.size -= 0.1f;
            if (Service.configuration.size < 0.1f) Service.configuration.size = 0.1f;
            Service.configuration.Save();
            Service.penumbraApi.ApplyTempMod(objectIndex,Service.configuration.size);
        }else if (command == "/bigger")
        {
            Service.configuration.size += 0.1f;
            Service.configuration.Save();
            Service.penumbraApi.ApplyTempMod(objectIndex,Service.configuration.size);
        }
        else
        {
            if (split.Length == 1)
            {
                // Invariant culture makes "1.5" parse the same under every system locale; a parsed
                // value is clamped to at least 0.1 and applied without touching the saved size.
                if (float.TryParse(split[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
                {
                    if (value < 0.1f)
                        value = 0.1f;
                    Service.penumbraApi.ApplyTempMod(objectIndex, value);
                }
                else if (split[0] == "reset")
                {
                    // The Target check also covers a target whose ObjectIndex is 0. A targeted
                    // object is reset only if it is a player character, so a non-player target
                    // resets nothing; with no target every temporary mod is removed.
                    if (objectIndex != 0 || Service.targetManager.Target != null)
                    {
                        var player = Service.objectTable[objectIndex] as IPlayerCharacter;
                        if (player != null)
                            Service.penumbraApi.RemoveTempMod(PenumbraIpc.BuildPlayerIdentity(player));
                    }
                    else
                    {
                        Service.penumbraApi.RemoveAllTempMods();
                    }
                }
                else
                {
                    MainWindow.Toggle();
                }
            }
        }
    }

    public void ToggleMainUi() => MainWindow.Toggle();
}
