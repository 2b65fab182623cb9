// Stand-in for Jotunn's CommandManager: registers a plugin's ConsoleCommand into the game's console, which then
// calls its Run with the words after the command name and the terminal it was typed in.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private static CommandManager _instance;

        public static CommandManager Instance => _instance ??= new CommandManager();

        private readonly List<ConsoleCommand> _customCommands = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            string name = cmd.Name.ToLowerInvariant();
            if (_customCommands.Any(c => string.Equals(c.Name, cmd.Name, StringComparison.OrdinalIgnoreCase)))
            {
                Main.Log.LogWarning("Console command " + cmd.Name + " is already added; the second one is ignored");
                return;
            }
            _customCommands.Add(cmd);
            Terminal.commands[name] = new Terminal.ConsoleCommand(cmd.Name, cmd.Help,
                args => cmd.Run(args.Args.Skip(1).ToArray(), args.Context), cmd.IsCheat);
        }
    }
}
