/*
 * Three attributes that can only be placed on methods and carry a command name, a list of aliases
 * or a help text. Each stores its constructor argument in a get-only property, so the value is
 * fixed once applied.
 */
using System;

namespace IslandSanctuary.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class AliasesAttribute : Attribute
    {
        public string[] Aliases { get; }

        /// <summary>
        /// Because of params, aliases can be listed one by one, and applying the attribute with
        /// none gives an empty array.
        /// </summary>
        public AliasesAttribute(params string[] aliases)
        {
            Aliases = aliases;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public string Command { get; }

        public CommandAttribute(string command)
        {
            Command = command;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HelpMessageAttribute : Attribute
    {
        public string HelpMessage { get; }

        public HelpMessageAttribute(string helpMessage)
        {
            HelpMessage = helpMessage;
        }
    }
}
