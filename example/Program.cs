using System;
using System.Collections.Generic;
using System.Linq;

namespace Example
{
    /// <summary>
    /// Plays the host program that loads the libraries: runs one command, given as the first argument,
    /// with its settings given as "--name value" pairs, and prints the result.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example <command> [--setting value]... (see README.md)");
                return 2;
            }

            try
            {
                var settings = new Settings(args.Skip(1).ToArray());
                if (!FirmwareCommands.Run(args[0], settings) && !DrmCommands.Run(args[0], settings) && !RuntimeCommands.Run(args[0], settings))
                {
                    Console.WriteLine("unknown command " + args[0]);
                    return 2;
                }
                return 0;
            }
            catch (Exception exception)
            {
                Console.WriteLine("failed: {0}: {1}", exception.GetType().Name, exception.Message);
                return 1;
            }
        }
    }

    /// <summary>
    /// The command-line settings: "--name value" pairs; a name without a value is a switch.
    /// </summary>
    public class Settings
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public Settings(string[] args)
        {
            for (var i = 0; i < args.Length; i++)
            {
                var hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
                _values[args[i].TrimStart('-')] = hasValue ? args[++i] : "";
            }
        }

        public string this[string name] => _values.TryGetValue(name, out var value) ? value : throw new ArgumentException("missing setting --" + name);

        public string Get(string name, string defaultValue) => _values.TryGetValue(name, out var value) ? value : defaultValue;

        public bool Has(string name) => _values.ContainsKey(name);
    }
}
