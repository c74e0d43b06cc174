// Stand-in for Dalamud's own ImGui bindings (Dalamud.Bindings.ImGui): each call hands on to the
// real Dear ImGui through ImGui.NET.
using System.Numerics;

namespace Dalamud.Bindings.ImGui
{
    [System.Flags]
    public enum ImGuiWindowFlags
    {
        /// <summary>
        /// Only three of Dear ImGui's window flags are declared here, unlike Dalamud's enum, which
        /// carries the full set.
        /// </summary>
        None = 0,
        NoScrollbar = (int)ImGuiNET.ImGuiWindowFlags.NoScrollbar,
        NoScrollWithMouse = (int)ImGuiNET.ImGuiWindowFlags.NoScrollWithMouse,
    }

    public static class ImGui
    {
        public static void Text(string text) => ImGuiNET.ImGui.Text(text);

        public static void TextColored(Vector4 color, string text) => ImGuiNET.ImGui.TextColored(color, text);

        public static void Separator() => ImGuiNET.ImGui.Separator();

        public static void Spacing() => ImGuiNET.ImGui.Spacing();

        public static void SameLine() => ImGuiNET.ImGui.SameLine();

        public static bool Button(string label) => ImGuiNET.ImGui.Button(label);

        public static bool SmallButton(string label) => ImGuiNET.ImGui.SmallButton(label);

        public static bool Checkbox(string label, ref bool value) => ImGuiNET.ImGui.Checkbox(label, ref value);

        public static bool SliderFloat(string label, ref float value, float min, float max, string format) =>
            ImGuiNET.ImGui.SliderFloat(label, ref value, min, max, format);

        public static bool InputFloat(string label, ref float value, float step, float stepFast, string format) =>
            ImGuiNET.ImGui.InputFloat(label, ref value, step, stepFast, format);

        public static bool IsItemDeactivatedAfterEdit() => ImGuiNET.ImGui.IsItemDeactivatedAfterEdit();

        public static bool BeginChild(string id, Vector2 size, bool border) => ImGuiNET.ImGui.BeginChild(id, size, border);

        public static void EndChild() => ImGuiNET.ImGui.EndChild();

        public static void OpenPopup(string id) => ImGuiNET.ImGui.OpenPopup(id);

        public static bool BeginPopup(string id) => ImGuiNET.ImGui.BeginPopup(id);

        public static void EndPopup() => ImGuiNET.ImGui.EndPopup();
    }
}
