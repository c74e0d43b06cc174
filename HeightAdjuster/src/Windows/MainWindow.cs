/*
 * Draws the plugin window with three tabs: one for the local player, one for the current target,
 * and one listing nearby players with a per-player popup. The Self and Other Players tabs share
 * DrawSizeControls, which reads and writes the saved size, so a value set in one tab shows in the
 * other and is what their Adjust Height buttons apply. The popup keeps its own size and selected
 * player in fields, because the player is chosen in one frame and the popup is drawn in later
 * ones.
 */
using System;
using System.Numerics;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Interface.Windowing;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Utility.Raii;
using HeightAdjuster.Utils;

namespace HeightAdjuster.Windows;

public class MainWindow : Window, IDisposable
{
    private readonly Plugin plugin;
    private float size = 1f;
    /// <summary>
    /// Lowest size any control accepts; it is also the input box's small step.
    /// </summary>
    private float minSize = 1e-5f;

    // Popup state for Players List tab
    private string? _selectedPlayerIdentity;
    private int    _selectedObjectIndex;
    private string _selectedPlayerName = string.Empty;
    private float  _popupSize          = 1f;

    /// <summary>
    /// Text after ## is hidden from the title bar but still forms part of the window ID.
    /// </summary>
    public MainWindow(Plugin plugin) : base("Height Adjuster##With a hidden ID", ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse)
    {
        SizeConstraints = new WindowSizeConstraints
        {
            MinimumSize = new Vector2(420, 260),
            MaximumSize = new Vector2(float.MaxValue, float.MaxValue)
        };
        this.plugin = plugin;
    }

    public void Dispose() { }

    public override void Draw()
    {
        // ImRaii ends the tab bar and each tab when its using scope closes, so the early return
        // needs no manual End call.
        using var tabBar = ImRaii.TabBar("MainTabs");
        if (!tabBar) return;

        using (var selfTab = ImRaii.TabItem("Self"))
        {
            if (selfTab)
                DrawSelfTab();
        }

        using (var otherTab = ImRaii.TabItem("Other Players"))
        {
            if (otherTab)
                DrawOtherPlayersTab();
        }

        using (var listTab = ImRaii.TabItem("Players List"))
        {
            if (listTab)
                DrawPlayersListTab();
        }
    }

    // ── Self tab ──────────────────────────────────────────────────────────────

    private void DrawSelfTab()
    {
        var local = Service.objectTable.LocalPlayer;
        if (local == null)
        {
            ImGui.TextColored(new Vector4(0.5f, 0.5f, 0.5f, 1f), "Not logged in.");
            return;
        }

        var identity = PenumbraIpc.BuildPlayerIdentity(local);
        // A tracked entry with a null value is shown as inactive.
        if (Service.modTracker.TryGet(identity, out var mod) && mod != null)
        {
            ImGui.TextColored(new Vector4(0f, 1f, 0f, 1f), $"ACTIVE — Scale: {mod.Scale:F5}");
        }
        else
        {
            ImGui.TextColored(new Vector4(0.5f, 0.5f, 0.5f, 1f), "Inactive");
        }

        ImGui.Separator();
        DrawSizeControls();
        ImGui.Separator();

        var setToMax = Service.configuration.SetHeightToMaxOnChange;
        if (ImGui.Checkbox("Always set to Max Height", ref setToMax))
        {
            Service.configuration.SetHeightToMaxOnChange = setToMax;
            Service.configuration.Save();
        }

        ImGui.Spacing();

        // DrawSizeControls has just refreshed size from the saved setting, so this applies the
        // value on screen to index 0.
        if (ImGui.Button("Adjust Height"))
            Service.penumbraApi?.ApplyTempMod(0, size);
        ImGui.SameLine();
        if (ImGui.Button("Return to Default"))
            Service.penumbraApi?.RemoveTempMod(PenumbraIpc.BuildPlayerIdentity(local));
    }

    // ── Other Players tab ─────────────────────────────────────────────────────

    private void DrawOtherPlayersTab()
    {
        // Non-player targets are treated the same as having no target.
        if (Service.targetManager.Target is not IPlayerCharacter target)
        {
            ImGui.TextColored(new Vector4(0.5f, 0.5f, 0.5f, 1f), "No player targeted.");
            ImGui.TextColored(new Vector4(0.6f, 0.6f, 0.6f, 1f), "Target a player character to adjust their height.");
            return;
        }

        var identity = PenumbraIpc.BuildPlayerIdentity(target);
        ImGui.TextColored(new Vector4(0.4f, 0.8f, 1f, 1f), $"Target: {target.Name}");
        ImGui.SameLine();

        if (Service.modTracker.TryGet(identity, out var mod) && mod != null)
            ImGui.TextColored(new Vector4(0f, 1f, 0f, 1f), $"[ACTIVE — Scale: {mod.Scale:F5}]");
        else
            ImGui.TextColored(new Vector4(0.5f, 0.5f, 0.5f, 1f), "[Inactive]");

        ImGui.Separator();
        DrawSizeControls();
        ImGui.Spacing();

        if (ImGui.Button("Adjust Height"))
            Service.penumbraApi?.ApplyTempMod(target.ObjectIndex, size);
        ImGui.SameLine();
        if (ImGui.Button("Return to Default"))
            Service.penumbraApi?.RemoveTempMod(identity);
    }

    // ── Players List tab ──────────────────────────────────────────────────────

    private void DrawPlayersListTab()
    {
        var local     = Service.objectTable.LocalPlayer;

        ImGui.Text("Nearby Players:");
        ImGui.Separator();

        // A height of -28 fills the window minus 28 pixels, leaving a row for the Remove All
        // button.
        if (ImGui.BeginChild("PlayersList", new Vector2(0f, -28f), true))
        {
            var hasEntries = false;

            foreach (var obj in Service.objectTable)
            {
                if (obj is not IPlayerCharacter player) continue;
                // Skips the local player, who is handled in the Self tab.
                if (local != null && obj.ObjectIndex == local.ObjectIndex) continue;

                hasEntries = true;
                var identity = PenumbraIpc.BuildPlayerIdentity(player);
                var isActive = Service.modTracker.TryGet(identity, out var mod) && mod != null;

                // Every row shows "Adjust", so the object index after ## keeps each button's ID
                // unique.
                var buttonLabel = $"Adjust##{player.ObjectIndex}";

                ImGui.Text(player.Name.ToString());
                if (isActive)
                {
                    ImGui.SameLine();
                    ImGui.TextColored(new Vector4(0f, 1f, 0f, 1f), $"[ACTIVE {mod!.Scale:F5}]");
                }

                ImGui.SameLine();
                if (ImGui.SmallButton(buttonLabel))
                {
                    _selectedPlayerIdentity = identity;
                    _selectedObjectIndex    = player.ObjectIndex;
                    _selectedPlayerName     = player.Name.ToString();
                    // The popup starts at the player's active scale, or at the saved size when
                    // none is tracked.
                    _popupSize              = isActive && mod != null ? mod.Scale : Service.configuration.size;
                    ImGui.OpenPopup("PlayerPopup");
                }
            }

            if (!hasEntries)
                ImGui.TextColored(new Vector4(0.5f, 0.5f, 0.5f, 1f), "No nearby players.");

            // Drawn inside the child because BeginPopup must run in the same ID scope as the
            // OpenPopup call above.
            DrawPlayerPopup();
        }
        // EndChild is needed whether or not BeginChild returned true.
        ImGui.EndChild();

        if (Service.modTracker.Count > 0)
        {
            if (ImGui.Button("Remove All"))
                Service.penumbraApi?.RemoveAllTempMods();
        }
    }

    private void DrawPlayerPopup()
    {
        if (!ImGui.BeginPopup("PlayerPopup")) return;

        ImGui.TextColored(new Vector4(0.4f, 0.8f, 1f, 1f), _selectedPlayerName);
        ImGui.Separator();

        ImGui.SliderFloat("##PopupSlider", ref _popupSize, minSize, 15f, "%.5f");
        ImGui.InputFloat("##PopupInput",  ref _popupSize, minSize, 0.1f, "%.5f");
        // Typed values below minSize are raised to it; popup values are never saved to the
        // configuration.
        _popupSize = Math.Max(_popupSize, minSize);

        ImGui.Spacing();

        if (ImGui.Button("Adjust Height"))
            Service.penumbraApi?.ApplyTempMod(_selectedObjectIndex, _popupSize);

        // Return to Default appears only for players the tracker holds.
        if (_selectedPlayerIdentity != null && Service.modTracker.HasMod(_selectedPlayerIdentity))
        {
            ImGui.SameLine();
            if (ImGui.Button("Return to Default"))
                Service.penumbraApi?.RemoveTempMod(_selectedPlayerIdentity);
        }

        ImGui.EndPopup();
    }

    // ── Shared helpers ────────────────────────────────────────────────────────

    private void DrawSizeControls()
    {
        // Reloading each frame keeps the field in step with the saved size, which both tabs and
        // the /smaller and /bigger commands change.
        size = Service.configuration.size;

        var sliderChanged = ImGui.SliderFloat("Height Slider", ref size, minSize, 15f, "%.5f");
        // This must be read right after the slider, because IsItemDeactivatedAfterEdit refers to
        // the last drawn item; the later call checks the input box.
        var sliderEdited  = ImGui.IsItemDeactivatedAfterEdit();
        var inputChanged  = ImGui.InputFloat ("Edit Value",    ref size, minSize, 0.1f, "%.5f");

        if (sliderChanged || inputChanged)
        {
            // For example, typing 0 or -1 leaves minSize, 1e-5.
            size = Math.Max(size, minSize);
            Service.configuration.size = size;
        }
        // Edits update memory at once and are saved once the slider or the input box finishes
        // an edit.
        if (sliderEdited || ImGui.IsItemDeactivatedAfterEdit())
            Service.configuration.Save();
    }
}
