// Stand-in for the outside library Ixdalin.Utilities, which can't be had here: a small working
// command-line parser with just the members that MonitorWallControl calls.
using System;
using System.Collections.Generic;

namespace Ixdalin.Utilities
{
    /// <summary>
    /// Reads switches written -name value, /name value, -name:value or -name=value. Names match
    /// whole and case-insensitively; tokens that are no switch are passed over.
    /// </summary>
    public sealed class CommandLine
    {
        private readonly Dictionary<string, string> switches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CommandLine(string[] args)
        {
            for (int i = 0; i < args.Length; ++i)
            {
                string token = args[i];
                if (token.Length < 2 || (token[0] != '-' && token[0] != '/'))
                {
                    continue;
                }

                string name = token.Substring(1);
                string value = null;
                int separator = name.IndexOfAny(new[] { ':', '=' });
                if (separator >= 0)
                {
                    value = name.Substring(separator + 1);
                    name = name.Substring(0, separator);
                }
                else if (i + 1 < args.Length && !IsSwitch(args[i + 1]))
                {
                    value = args[++i];
                }

                if (!switches.ContainsKey(name))
                {
                    switches.Add(name, value);
                }
            }
        }

        public CommandLineArgument<string> ArgumentAsString(string name, string defaultValue)
        {
            string value;
            return new CommandLineArgument<string>(switches.TryGetValue(name, out value) && value != null ? value : defaultValue);
        }

        public CommandLineArgument<int> ArgumentAsInt(string name, int defaultValue)
        {
            string text;
            int value;
            return new CommandLineArgument<int>(switches.TryGetValue(name, out text) && int.TryParse(text, out value) ? value : defaultValue);
        }

        public CommandLineArgument<bool> ArgumentAsBool(string name, bool defaultValue)
        {
            string text;
            if (!switches.TryGetValue(name, out text))
            {
                return new CommandLineArgument<bool>(defaultValue);
            }

            bool value;
            return new CommandLineArgument<bool>(text == null || (bool.TryParse(text, out value) ? value : defaultValue));
        }

        // A following token starting with '-' or '/' and a letter is the next switch, not a value.
        private static bool IsSwitch(string token)
        {
            return token.Length > 1 && (token[0] == '-' || token[0] == '/') && char.IsLetter(token[1]);
        }
    }

    /// <summary>
    /// One argument read from the command line.
    /// </summary>
    public sealed class CommandLineArgument<T>
    {
        public CommandLineArgument(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }
}
