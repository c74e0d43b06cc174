// Stand-in for Dalamud's game services, both API generations the plug-ins use (the
// Dalamud.Plugin.Services interfaces and the older concrete classes). The host owns one of each,
// fills them from its scene and raises their events; chat and log lines go to the console.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.Command;
using Dalamud.Plugin.Services;
using ImGuiScene;
using Lumina.Excel;

namespace Dalamud.Plugin.Services
{
    public interface ICommandManager
    {
        bool AddHandler(string command, CommandInfo info);

        bool RemoveHandler(string command);
    }

    public interface IChatGui
    {
    }

    public interface IClientState
    {
        event Action<int, int>? Logout;
    }

    public interface IObjectTable : IEnumerable<IGameObject>
    {
        IGameObject? this[int index] { get; }

        IPlayerCharacter? LocalPlayer { get; }
    }

    public interface ITargetManager
    {
        IGameObject? Target { get; set; }
    }

    public interface ITextureProvider
    {
    }

    public interface IPluginLog
    {
        void Information(string message);

        void Warning(string message);

        void Error(string message);

        void Error(Exception exception, string message);
    }
}

namespace Dalamud.Game.Command
{
    public class CommandInfo(CommandInfo.HandlerDelegate handler)
    {
        public delegate void HandlerDelegate(string command, string arguments);

        public HandlerDelegate Handler { get; } = handler;

        public string HelpMessage { get; set; } = string.Empty;

        public bool ShowInHelp { get; set; } = true;
    }

    public class CommandManager : ICommandManager
    {
        public Dictionary<string, CommandInfo> Commands { get; } = new();

        public bool AddHandler(string command, CommandInfo info) => Commands.TryAdd(command, info);

        public bool RemoveHandler(string command) => Commands.Remove(command);

        /// <summary>What the chat box does with a line: "/adh 1.5" calls /adh's handler with "1.5".</summary>
        public bool ProcessCommand(string content)
        {
            var space = content.IndexOf(' ');
            var command = space < 0 ? content : content[..space];
            var arguments = space < 0 ? string.Empty : content[(space + 1)..];
            if (!Commands.TryGetValue(command, out var info))
                return false;
            info.Handler(command, arguments);
            return true;
        }
    }
}

namespace Dalamud.Game.Gui
{
    public class ChatGui : IChatGui
    {
        public void PrintError(string message) => Console.WriteLine($"[chat error] {message}");
    }

    public class GameGui
    {
        /// <summary>
        /// Open add-ons are keyed by name alone, so GetAddonByName ignores its index here;
        /// Dalamud's version uses the index to choose among add-ons of the same name.
        /// </summary>
        private readonly Dictionary<string, IntPtr> addons = new();

        /// <summary>The address of the open add-on of that name, or zero.</summary>
        public IntPtr GetAddonByName(string name, int index) => addons.GetValueOrDefault(name);

        public void OpenAddon(string name) => addons.TryAdd(name, Marshal.AllocHGlobal(16));

        public void CloseAddon(string name)
        {
            if (addons.Remove(name, out var address))
                Marshal.FreeHGlobal(address);
        }
    }
}

namespace Dalamud.Game.ClientState
{
    public class ClientState : IClientState
    {
        public event Action<int, int>? Logout;

        public ushort TerritoryType { get; set; }

        public void RaiseLogout(int type, int code) => Logout?.Invoke(type, code);
    }
}

namespace Dalamud.Game.ClientState.Objects
{
    public class ObjectTable : IObjectTable
    {
        private readonly SortedDictionary<int, IGameObject> objects = new();

        public IGameObject? this[int index] => objects.GetValueOrDefault(index);

        public IPlayerCharacter? LocalPlayer => this[0] as IPlayerCharacter;

        public void Add(IGameObject gameObject) => objects[gameObject.ObjectIndex] = gameObject;

        public void Clear() => objects.Clear();

        public IEnumerator<IGameObject> GetEnumerator() => objects.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TargetManager : ITargetManager
    {
        public IGameObject? Target { get; set; }
    }
}

namespace Dalamud.Game
{
    public class Framework
    {
        public event Action<Framework>? Update;

        public void RunUpdate() => Update?.Invoke(this);
    }

    public class SigScanner
    {
        public IntPtr SearchBase { get; } = Process.GetCurrentProcess().MainModule!.BaseAddress;
    }
}

namespace Dalamud.Data
{
    public class DataManager
    {
        public ExcelModule Excel { get; } = new();

        /// <summary>There is no game art here: every icon is the blank placeholder.</summary>
        public TextureWrap GetImGuiTextureIcon(uint iconId) => new();
    }
}

namespace Dalamud.Logging
{
    /// <summary>Debug lines are below the default level and are not shown.</summary>
    public static class PluginLog
    {
        public static void Debug(string message)
        {
        }

        public static void Warning(Exception exception, string message) => Write("WRN", message, exception);

        public static void Error(Exception exception, string message) => Write("ERR", message, exception);

        internal static void Write(string level, string message, Exception? exception = null) =>
            Console.WriteLine($"[log {level}] {message}{(exception == null ? "" : $" ({exception.GetType().Name}: {exception.Message})")}");
    }

    public class PluginLogger : IPluginLog
    {
        public void Information(string message) => PluginLog.Write("INF", message);

        public void Warning(string message) => PluginLog.Write("WRN", message);

        public void Error(string message) => PluginLog.Write("ERR", message);

        public void Error(Exception exception, string message) => PluginLog.Write("ERR", message, exception);
    }
}
