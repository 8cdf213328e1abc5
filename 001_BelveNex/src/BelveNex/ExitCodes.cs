using System;
using System.Collections.Generic;
using System.Linq;

using Mono.Options;

namespace BelveNex
{
    /// <summary>
    /// The exit codes that StunCheck returns, with what they mean, and the help text.
    /// </summary>
    public static class ExitCodes
    {
        private static readonly Dictionary<int, string> Meanings = new Dictionary<int, string> {
            { 0, "the public address was printed" },
            { 1, "help was shown" },
            { 2, "the return codes were shown" },
            { 100, "an option was missing or invalid" },
            { 201, "the server list file was not found" },
            { 202, "no server gave a public address" },
        };

        /// <summary>
        /// Writes the message unless it is null or silent is set, and returns code.
        /// </summary>
        public static int Exit(int code, string message, bool silent)
        {
            if (message != null && !silent)
            {
                Console.WriteLine(message);
            }
            return code;
        }

        /// <summary>
        /// A line for each code with its meaning; null lists every code.
        /// </summary>
        public static string ListExitCodes(IEnumerable<int> codes)
        {
            return string.Join(Environment.NewLine, (codes ?? Meanings.Keys).Select(code => code + ": " + Meanings[code]));
        }

        public static void ShowHelp(string cmdName, string usage, string description, OptionSet options)
        {
            Console.WriteLine("Usage: " + cmdName + " " + usage);
            Console.WriteLine(description);
            Console.WriteLine();
            Console.WriteLine("Options:");
            options.WriteOptionDescriptions(Console.Out);
        }
    }
}
