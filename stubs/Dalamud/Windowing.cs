// Stand-in for Dalamud's window system and ImRaii (Dalamud.Interface), drawn with the real Dear
// ImGui through ImGui.NET.
using System;
using System.Collections.Generic;
using System.Numerics;
using Dalamud.Bindings.ImGui;

namespace Dalamud.Interface.Windowing
{
    public struct WindowSizeConstraints
    {
        public Vector2 MinimumSize { get; set; }

        public Vector2 MaximumSize { get; set; }
    }

    public abstract class Window(string name, ImGuiWindowFlags flags = ImGuiWindowFlags.None)
    {
        public string WindowName { get; } = name;

        public bool IsOpen { get; set; }

        public WindowSizeConstraints? SizeConstraints { get; set; }

        public void Toggle() => IsOpen = !IsOpen;

        public abstract void Draw();

        /// <summary>Begin, the window's own Draw while it is not collapsed, End; the close button clears IsOpen.</summary>
        internal void DrawWindow()
        {
            // Only IsOpen and SizeConstraints are honoured here; Dalamud's windows also run
            // DrawConditions, PreDraw and PostDraw and raise OnOpen and OnClose.
            if (!IsOpen)
                return;
            if (SizeConstraints is { } constraints)
                ImGuiNET.ImGui.SetNextWindowSizeConstraints(constraints.MinimumSize, constraints.MaximumSize);
            var open = true;
            if (ImGuiNET.ImGui.Begin(WindowName, ref open, (ImGuiNET.ImGuiWindowFlags)flags))
                Draw();
            ImGuiNET.ImGui.End();
            IsOpen = open;
        }
    }

    public class WindowSystem
    {
        private readonly List<Window> windows = new();

        /// <summary>
        /// imNamespace is dropped in this stub, while Dalamud's WindowSystem keeps it as its
        /// Namespace.
        /// </summary>
        public WindowSystem(string? imNamespace = null)
        {
        }

        public IReadOnlyList<Window> Windows => windows;

        public void AddWindow(Window window) => windows.Add(window);

        public void RemoveAllWindows() => windows.Clear();

        public void Draw()
        {
            foreach (var window in windows)
                window.DrawWindow();
        }
    }
}

namespace Dalamud.Interface.Utility.Raii
{
    public static class ImRaii
    {
        public static EndObject TabBar(string id) => new(ImGuiNET.ImGui.BeginTabBar(id), ImGuiNET.ImGui.EndTabBar);

        public static EndObject TabItem(string label) => new(ImGuiNET.ImGui.BeginTabItem(label), ImGuiNET.ImGui.EndTabItem);

        /// <summary>True when the Begin call succeeded; only then does Dispose call its End.</summary>
        public sealed class EndObject(bool success, Action end) : IDisposable
        {
            public bool Success { get; } = success;

            public static implicit operator bool(EndObject item) => item.Success;

            public void Dispose()
            {
                if (Success)
                    end();
            }
        }
    }
}
