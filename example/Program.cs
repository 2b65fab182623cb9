// The host example's start: `dotnet run --project example [-- --root DIR] [--dedicated]`, then lines on standard input.
using System;
using System.IO;

namespace Icewindheim.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = "run";
            bool dedicated = false;
            // A --root with no value after it is ignored, leaving "run"; unrecognized arguments
            // are skipped.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else if (args[i] == "--dedicated") dedicated = true;
            }
            // The root is made absolute, so a relative one resolves against the current directory
            // before Host.Start derives the profile folder and other paths from it.
            Host.Start(Path.GetFullPath(root), dedicated);
            System.Console.WriteLine("ready: console commands, or /tick [s] /key <key> /look <yaw> <pitch> /click <label> /screen /status /join <name> /as <name> [line] /quit");
            string line;
            // The loop ends at end of input, when ReadLine returns null, or when Execute returns
            // false for /quit; both paths exit with 0.
            while ((line = System.Console.ReadLine()) != null)
            {
                if (!Host.Execute(line)) break;
            }
            return 0;
        }
    }
}
