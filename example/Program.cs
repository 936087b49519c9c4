/*
 * Runs one verification of a config file from the command line and prints every error and warning
 * with its start and end locations. The first argument is the file to read. The remaining
 * arguments are assembly paths, split at the first "--" into references and default references.
 */
using System;
using System.IO;
using System.Linq;

namespace AppConfigVerifier.Example
{
    /// <summary>
    /// Checks the types of one config file: Example.exe CONFIG [REFERENCE ...] [-- DEFAULT_REFERENCE ...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example.exe CONFIG [REFERENCE ...] [-- DEFAULT_REFERENCE ...]");
                return 1;
            }

            var paths = args.Skip(1).ToList();
            // With args "app.config a.dll -- b.dll", paths is [a.dll, --, b.dll] and separator is
            // 1, so references is [a.dll] and defaultReferences is [b.dll]. Without "--", every
            // path is a reference and there are no defaults.
            var separator = paths.IndexOf("--");
            var references = separator < 0 ? paths.ToArray() : paths.Take(separator).ToArray();
            var defaultReferences = separator < 0 ? new string[0] : paths.Skip(separator + 1).ToArray();

            var context = new GlobalContext(File.ReadAllText(args[0]));
            context.AddScanner(new ConfigScanner());
            context.AddRuleSetCreator(new InclusionExclusionRuleSetCreator(references, defaultReferences));
            context.ErrorReceived += (sender, content, start, end, message) => Print("error", start, end, message);
            context.WarningReceived += (sender, content, start, end, message) => Print("warning", start, end, message);
            context.Run();
            // Reports never change the exit code; only a missing config argument returns 1.
            return 0;
        }

        private static void Print(string kind, Location start, Location end, string message)
        {
            Console.WriteLine(kind + " (" + start + ") - (" + end + ") " + message);
        }
    }
}
