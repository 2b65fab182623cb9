// Stand-in for Jotunn's ConsoleCommand: a plugin's console command (name, help, cheat flag, Run, tab options),
// registered into the game's console by CommandManager.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }

        public abstract string Help { get; }

        public virtual bool IsCheat => false;

        /// <summary>Runs with the words after the command name.</summary>
        public virtual void Run(string[] args)
        {
        }

        /// <summary>Runs from a terminal; the default ignores the terminal.</summary>
        public virtual void Run(string[] args, Terminal context)
        {
            Run(args);
        }

        /// <summary>The words offered after the command name; null offers none.</summary>
        public virtual List<string> CommandOptionList()
        {
            return null;
        }

        public override string ToString()
        {
            return Name + " - " + Help;
        }
    }
}
