/*
 * Turns the updater's command-line arguments into an immutable object holding a check-only flag, a
 * wait-for-exit flag and a set of thumbprints. Parse walks the arguments once, matching keys
 * without regard to case and skipping anything it does not recognize. The value that follows the
 * thumbprint key is split into pieces. The private constructor then filters those pieces through
 * GetThumbprints, so every instance comes from Parse and holds only validated thumbprints.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;

namespace Velbelor.Windows.Updater
{
    internal sealed class UpdaterParameters
    {
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();

        private const String CheckOnlyParameterKey = "--CHECK-ONLY";

        private const String WaitForExitParameterKey = "--WAIT-FOR-EXIT";

        private const String ThumbprintParameterKey = "--THUMBPRINTS";

        /// <summary>
        /// Matches exactly 64 hex characters in either case; a thumbprint of any other length or
        /// content is dropped.
        /// </summary>
        private static readonly Regex HashRegex = new Regex("^[A-Fa-f0-9]{64}$");

        private UpdaterParameters(
            Boolean checkOnly, 
            Boolean waitForExit,
            IEnumerable<String> thumbprints)
        {
            Logger.Trace(CultureInfo.InvariantCulture, "{0}({1}, {2})", nameof(UpdaterParameters), checkOnly, waitForExit);

            CheckOnly = checkOnly;
            WaitForExit = waitForExit;
            Thumbprints = GetThumbprints(thumbprints);
        }

        internal Boolean CheckOnly { get; }

        internal Boolean WaitForExit { get; }

        internal IImmutableSet<String> Thumbprints { get; }

        internal static UpdaterParameters Parse([NotNull] String[] args)
        {
            Foundation.Annotations.Check.NotNull(args, nameof(args));

            Logger.Trace(CultureInfo.InvariantCulture, "{0}({1})", nameof(Parse), String.Join(" ", args));

            var checkOnly = false;
            var waitForExit = false;
            var thumbprints = new List<String>(capacity: 4);

            using (var argEnumerator = args.AsEnumerable().GetEnumerator())
            {
                while (argEnumerator.MoveNext())
                {
                    var arg = argEnumerator.Current;

                    // Upper-casing makes "--check-only" match its key; a null argument matches no
                    // case and is skipped.
                    switch (arg?.ToUpperInvariant())
                    {
                        case CheckOnlyParameterKey:
                            checkOnly = true;
                            break;
                        case WaitForExitParameterKey:
                            waitForExit = true;
                            break;
                        // The guard consumes the next argument as the value; a trailing
                        // --THUMBPRINTS makes MoveNext fail, so the loop ends.
                        case ThumbprintParameterKey when argEnumerator.MoveNext():
                            arg = argEnumerator.Current;
                            if (arg != null)
                            {
                                // A value such as "a;b, c" yields three entries, and repeating the
                                // key adds to the list.
                                thumbprints.AddRange(arg.Split(new Char[] {' ', ',', ';'}, StringSplitOptions.RemoveEmptyEntries));
                            }

                            break;
                    }
                }
            }

            return new UpdaterParameters(
                checkOnly: checkOnly,
                waitForExit: waitForExit,
                thumbprints: thumbprints);
        }

        private static IImmutableSet<String> GetThumbprints(IEnumerable<String> thumbprints)
        {
            // A null list gives the empty set; duplicates differing only in letter case are kept
            // once.
            return thumbprints?
                .Select(thumbprint => thumbprint?.Trim())
                .Where(thumbprint => !String.IsNullOrWhiteSpace(thumbprint) && HashRegex.IsMatch(thumbprint))
                .ToImmutableHashSet(StringComparer.OrdinalIgnoreCase) ?? ImmutableHashSet<String>.Empty;
        }
    }
}
