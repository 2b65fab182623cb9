using System;
using System.Collections.Generic;

namespace FennoTia.Core
{
    /// <summary>A console command from a name, help text, cheat flag and a function that returns the
    /// reply (the Core twin of the Spells module's SpellCommand).</summary>
    public sealed class TwCommand : Jotunn.Entities.ConsoleCommand
    {
        private readonly string _name, _help;
        private readonly bool _cheat;
        private readonly Func<string[], string> _run;
        private readonly Func<List<string>> _options;

        public TwCommand(string name, string help, bool isCheat, Func<string[], string> run, Func<List<string>> options = null)
        {
            _name = name; _help = help; _cheat = isCheat; _run = run; _options = options;
        }

        public override string Name => _name;
        public override string Help => _help;
        public override bool IsCheat => _cheat;

        public override void Run(string[] args, Terminal context)
        {
            string msg;
            // An exception becomes an "error:" reply; the full trace goes to the log.
            try { msg = _run(args ?? new string[0]); }
            catch (Exception e) { msg = "error: " + e.Message; TWLog.Error("[Core] " + _name + " failed: " + e); }
            if (string.IsNullOrEmpty(msg)) return;
            if (context != null) context.AddString(msg);
            else if (Console.instance != null) Console.instance.Print(msg);
        }

        public override List<string> CommandOptionList() => _options?.Invoke();
    }
}
