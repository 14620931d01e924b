// Small working replacement of Jotunn's CommandManager (console commands into the game's Terminal), not the real library.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public partial class CommandManager
    {
        private static CommandManager _instance;
        public static CommandManager Instance => _instance ??= new CommandManager();

        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        // Registers the command with the game console: a line "name args..." calls Run with the words after the name.
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name)) return;
            if (_commands.Any(c => c.Name.ToLowerInvariant() == cmd.Name.ToLowerInvariant()))
            {
                Logger.LogWarning("CommandManager: a command named " + cmd.Name + " is already added");
                return;
            }
            _commands.Add(cmd);
            Terminal.commands[cmd.Name.ToLowerInvariant()] = new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()));
        }
    }
}
