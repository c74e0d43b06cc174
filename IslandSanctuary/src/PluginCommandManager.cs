/*
 * Scans the host type's instance methods by reflection and builds one CommandInfo for each method
 * that carries [Command]. That same CommandInfo is registered under the command name and under
 * every alias. Each name it adds goes into a list, so Dispose removes those names from the command
 * manager and no others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dalamud.Game.Command;
using IslandSanctuary.Attributes;

namespace IslandSanctuary
{
    /// <summary>
    /// Registers every method of the host marked [Command], under its name and its [Aliases], with
    /// its [HelpMessage] and [DoNotShowInHelp]; Dispose removes them all again.
    /// </summary>
    public class PluginCommandManager<T> : IDisposable
    {
        private readonly CommandManager commandManager;
        private readonly List<string> commandNames = new List<string>();

        public PluginCommandManager(T host, CommandManager commandManager)
        {
            this.commandManager = commandManager;
            // Only instance methods are scanned, public or not, so a static method with [Command]
            // is never found.
            foreach (var method in typeof(T).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var command = method.GetCustomAttribute<CommandAttribute>();
                if (command == null)
                {
                    continue;
                }

                // The method must match HandlerDelegate, taking (string command, string arguments)
                // and returning void; otherwise CreateDelegate throws and the constructor fails.
                var handler = (CommandInfo.HandlerDelegate)Delegate.CreateDelegate(typeof(CommandInfo.HandlerDelegate), host, method);
                var info = new CommandInfo(handler)
                {
                    HelpMessage = method.GetCustomAttribute<HelpMessageAttribute>()?.HelpMessage ?? string.Empty,
                    ShowInHelp = method.GetCustomAttribute<DoNotShowInHelpAttribute>() == null,
                };
                var aliases = method.GetCustomAttribute<AliasesAttribute>()?.Aliases ?? Array.Empty<string>();
                // Prepend puts the command's own name first: [Command("/isl")] with
                // [Aliases("/island")] registers /isl, then /island.
                foreach (var name in aliases.Prepend(command.Command))
                {
                    this.commandManager.AddHandler(name, info);
                    this.commandNames.Add(name);
                }
            }
        }

        public void Dispose()
        {
            foreach (var name in this.commandNames)
            {
                this.commandManager.RemoveHandler(name);
            }
            // Clearing the list means a second Dispose removes nothing.
            this.commandNames.Clear();
        }
    }
}
